namespace CsvForge.Engine;

/// <summary>
///  <para>Order of day, month and year in ambiguous dates.</para>
/// </summary>
public enum DateOrder { Mdy, Dmy, Ymd }
