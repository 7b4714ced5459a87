/*
 * Writes rows to an .xlsx workbook through an XlsxWriter over the output file's stream. Begin must
 * run before Write, which relies on the writer Begin creates. Commit closes the writer before
 * committing the file, and Abort disposes it before abandoning the file.
 */
using System.Collections.Generic;
using System.IO;
using CsvForge.Engine.Csv;
using CsvForge.Engine.Xlsx;

namespace CsvForge.Engine.Ops;

/// <summary>An <see cref="IRowSink"/> that writes resolved rows to an .xlsx workbook, all values as text.</summary>
public sealed class XlsxFileSink : IRowSink
{
  private readonly OutputFile _file;
  private XlsxWriter? _writer;

  public XlsxFileSink(string path, IEnumerable<string>? protectedPaths = null) => _file = new OutputFile(path, protectedPaths);

  /// <summary>
  /// Stays zero until Begin creates the writer.
  /// </summary>
  public long RowsWritten => _writer?.RowsWritten ?? 0;

  public void Begin(string[] header) => _writer = new XlsxWriter(_file.Stream, header);

  public void Write(RowBuffer row) => _writer!.WriteRow(row);

  public IReadOnlyList<string> Commit()
  {
    // Close can be the first place a failure surfaces.
    _writer?.Close();
    // If Close throws, this line is never reached, so the file is not committed.
    return new[] { _file.Commit() };
  }

  public void Abort()
  {
    _writer?.Dispose();
    _file.Abort();
  }

  public void Dispose()
  {
    _writer?.Dispose();
    _file.Dispose();
  }

  public IEnumerable<string> Warnings
  {
    get
    {
      var writer = _writer;
      // Both warnings come from the writer's counters, so nothing is reported before Begin.
      if (writer is not null && writer.Sheets > 1)
        yield return $"The data does not fit one Excel sheet (1,048,575 data rows per sheet): it continues on {writer.Sheets} sheets.";
      if (writer is not null && writer.TruncatedCells > 0)
        yield return $"{writer.TruncatedCells:N0} cells were longer than Excel's limit of 32,767 characters and were cut.";
    }
  }
}
