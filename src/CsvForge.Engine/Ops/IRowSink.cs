using CsvForge.Engine.Csv;

namespace CsvForge.Engine.Ops;

/// <summary>
///  <para>Physical type a column is written as in Parquet output.</para>
/// </summary>
public enum ParquetKind
{
    /// <summary>
    ///  <para>Treat the column as text.
    ///  </para>
    /// </summary>
    Text,

    /// <summary>
    ///  <para>Parse the column as int64, and write empty cells as nulls.
    ///  </para>
    /// </summary>
    Int64,

    /// <summary>
    ///  <para>Parse the column as double, and write empty cells as nulls.
    ///  </para>
    /// </summary>
    Double,

    /// <summary>
    ///  <para>Parse the column as boolean.
    ///  </para>
    /// </summary>
    Boolean,

    /// <summary>
    ///  <para>Parse the column as a date.
    ///  </para>
    /// </summary>
    Date,

    /// <summary>
    ///  <para>Parse the column as a timestamp.</para>
    /// </summary>
    Timestamp
}

/// <summary>
///  <para>
///  Sink for rows.  Target implementations: delimited files, Parquet, XLSX.</para>
///  <para>Builds the final data in a temporary file and renames it on commit.</para>
/// </summary>
public interface IRowSink : IDisposable
{
    /// <summary>
    ///  Begins writing.
    /// </summary>
    void Begin(string[] header);

    /// <summary>
    ///  Writes a parsed row to the output sink.
    /// </summary>
    void Write(RowBuffer row);

    /// <summary>
    ///  Commits the written data to the final output destination (like renaming a temp file to the final name).
    /// </summary>
    IReadOnlyList<string> Commit();
    
    /// <summary>
    ///  Aborts the write operation and cleans up any temporary files/resources.
    /// </summary>
    void Abort();

    /// <summary>
    ///  Gets the number of rows written so far.
    /// </summary>
    long RowsWritten { get; }
    
    /// <summary>
    ///  Gets a list of warnings that occurred during writing (like character truncation or unmappable characters in a target encoding).
    /// </summary>
    IEnumerable<string> Warnings { get; }
}

/// <summary>
///  <para>How SORT compares values.</para>
/// </summary>
public enum SortKind { Text, Number, Date }

/// <summary>
///  <para>Inferred kind of a column's values.</para>
/// </summary>
public enum ColumnKind { Empty, Integer, Decimal, Date, DateTime, Boolean, Text }
