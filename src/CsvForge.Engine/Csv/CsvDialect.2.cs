namespace CsvForge.Engine.Csv;

/// <summary>
///  <para>Whether to write output as UTF-8 plain pr with a UTF-8 bom preceding the data. Default plain for performance.</para>
/// </summary>
public enum OutputEncoding { Utf8, Utf8Bom, Windows1252, Utf16Le }

/// <summary>
///  <para>Text encoding of the source data.</para>
/// </summary>
public enum SourceEncoding { Utf8, Utf16Le, Utf16Be, Windows1252 }

/// <summary>
///  <para>Layout of the source data.</para>
/// </summary>
public enum SourceKind { Delimited, FixedWidth, Excel }
