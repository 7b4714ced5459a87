using System;
using System.Collections.Generic;
using System.IO;
using CsvForge.Engine.Csv;

namespace CsvForge.Engine.Ops;

/// <summary>An <see cref="IRowSink"/> that writes resolved rows as CSV through the repository's own writer.</summary>
public sealed class CsvFileSink : IRowSink
{
  private readonly OutputFile _file;
  private readonly WriterOptions _options;
  private RowWriter? _writer;
  private bool _headerWritten;

  public CsvFileSink(string path, WriterOptions options, IEnumerable<string>? protectedPaths = null)
  {
    _file = new OutputFile(path, protectedPaths);
    _options = options;
  }

  /// <summary>Data rows written so far, excluding the header row.</summary>
  public long RowsWritten => _writer is null ? 0 : Math.Max(0, _writer.RowsWritten - (_headerWritten ? 1 : 0));

  /// <summary>The bytes written so far.</summary>
  public long ApproxBytes => _writer?.ApproxBytes ?? 0;

  public void Begin(string[] header)
  {
    // The writer writes into the temporary output stream; nothing reaches the final path until
    // Commit.
    _writer = new RowWriter(_file.Stream, _options, false);
    // With an empty header no header line is written, and every written line is a data row.
    if (header.Length > 0)
    {
      _writer.WriteRow(header);
      _headerWritten = true;
    }
  }

  public void Write(RowBuffer row) => _writer!.WriteRow(row);

  public IReadOnlyList<string> Commit()
  {
    // Buffered text has to reach the stream before the file is committed, or the committed file
    // could be cut short.
    _writer?.Flush();
    return new[] { _file.Commit() };
  }

  /// <summary>
  /// Discards the partial output; the writer's buffered text is simply dropped.
  /// </summary>
  public void Abort() => _file.Abort();

  public void Dispose() => _file.Dispose();

  // Characters that cannot be stored in Windows-1252 came out as '?'. Say so rather than leaving the user to
  // open the file and work out where its characters went.
  public IEnumerable<string> Warnings
  {
    get
    {
      var writer = _writer;
      if (writer is not null && writer.UnmappableCharacters > 0)
        yield return $"{writer.UnmappableCharacters:N0} characters cannot be stored in Windows-1252 and " +
          "were written as ?. Choose UTF-8 to keep them.";
    }
  }
}
