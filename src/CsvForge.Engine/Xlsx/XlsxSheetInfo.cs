namespace CsvForge.Engine.Xlsx;

/// <summary>
/// Represents a worksheet within an XLSX workbook, including its ordinal position, name, and visibility state.
/// </summary>
/// <param name="Number">The ordinal position of the worksheet in the workbook.</param>
/// <param name="Name">The name of the worksheet as defined in the workbook.</param>
/// <param name="Hidden">A value indicating whether the worksheet is hidden. true if the worksheet is hidden; otherwise, false.</param>
public sealed record XlsxSheetInfo(int Number, string Name, bool Hidden);
