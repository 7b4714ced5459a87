using System.Diagnostics;
using System.Linq;
using System.Text;

namespace CsvForge.Engine.Csv;

/// <summary>
/// Converts files whose columns sit at fixed character positions (rather than being
/// separated by commas) into the tool's normal CSV output.
/// </summary>
public static class FixedWidthConverter
{
    private const string Stage = "Reading fixed-width file";

    /// <param name="spec">The columns and where they are, as described by the user.</param>
    /// <param name="skipLines">Title or licence lines printed before the data.</param>
    /// <param name="encoding">
    /// Null to detect from the bytes. Pass <see cref="SourceEncoding.Windows1252"/> or
    /// <see cref="SourceEncoding.Utf16Le"/> to override.
    /// </param>
    public static long ToCsv(
        string path, string destPath, FixedWidthSpec spec,
        int skipLines, SourceEncoding? encoding,
        IProgress<JobProgress>? progress, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentException.ThrowIfNullOrEmpty(destPath);
        ArgumentNullException.ThrowIfNull(spec);
        FixedWidthSpec.Validate(spec.Columns);

        // The full paths are compared case-insensitively; FileMode.Create would otherwise truncate
        // the input before it is read.
        if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(destPath), StringComparison.OrdinalIgnoreCase))
            throw new FixedWidthException("The output file must not be the same file as the input file.");

        ct.ThrowIfCancellationRequested();
        var cols = spec.Columns.ToArray();

        // Disposing the reader also closes fs, which is only read here for its length and
        // position.
        using var reader = FixedWidthIo.OpenText(path, encoding, out var fs, out var used);
        var total = fs.Length;

        FileStream? outFile = null;
        RowWriter? rows = null;
        var done = false;
        try
        {
            outFile = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None,
                1 << 20);
            rows = new RowWriter(outFile,
                new WriterOptions { Encoding = OutputEncoding.Utf8, Newline = "\r\n" }, ownsStream: true);

            // The output is always the tool's normal CSV: one header row of column
            // names, every value trimmed, UTF-8 out.
            rows.WriteRow(cols.Select(c => c.Name).ToArray());

            var buf = new RowBuffer();
            var sw = Stopwatch.StartNew();
            // Starting at -1000 makes the first row send a report at once.
            var lastReport = -1000L;
            long written = 0, lineNo = 0;
            var toSkip = Math.Max(0, skipLines);
            // Blank lines and skipLines are consumed before this header row, matching how Detect
            // picked the header line.
            var skipHeaderRow = spec.HasHeaderLine;   // the first data-region line is a header row: drop it

            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                // Cancellation is checked every 4096 lines to keep the per-line cost low.
                if ((++lineNo & 0xFFF) == 0)
                    ct.ThrowIfCancellationRequested();

                if (toSkip > 0) { toSkip--; continue; }
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                if (skipHeaderRow) { skipHeaderRow = false; continue; }

                buf.Clear();
                foreach (var col in cols)
                {
                    var start = col.Start - 1;                  // positions are one-based, substrings are zero-based
                    // A line that does not reach the column gives an empty field.
                    var field = ReadOnlySpan<char>.Empty;
                    if (start < line.Length)
                    {
                        var end = col.Width == 0 ? line.Length : Math.Min(start + col.Width, line.Length);
                        // Width is counted in UTF-16 chars, so a surrogate pair takes two
                        // positions.
                        field = line.AsSpan(start, end - start).Trim();
                    }

                    buf.BeginField();
                    if (field.Length > 0)
                    {
                        // Reserve the 4x worst case; most trimmed fields are ASCII and
                        // pay almost nothing. GetBytes writes what it actually used.
                        var span = buf.Reserve(Encoding.UTF8.GetMaxByteCount(field.Length));
                        buf.Advance(Encoding.UTF8.GetBytes(field, span));
                    }
                    buf.EndField();
                }
                rows.WriteRow(buf);
                written++;

                if (progress is not null && sw.ElapsedMilliseconds - lastReport >= 150)
                {
                    lastReport = sw.ElapsedMilliseconds;
                    progress.Report(new JobProgress(Stage, fs.Position, total, written));
                }
            }

            ct.ThrowIfCancellationRequested();
            // The writer is disposed inside the try so a flush failure still deletes the partial
            // output; done is set only after that succeeds.
            rows.Dispose();
            rows = null;
            done = true;

            progress?.Report(new JobProgress(Stage, total, total, written));
            return written;
        }
        finally
        {
            if (!done)
            {
                // On failure or cancellation the partial output is closed and deleted; errors
                // during cleanup are swallowed so the original exception propagates.
                try { rows?.Dispose(); } catch { }
                try { outFile?.Dispose(); } catch { }
                if (outFile is not null)
                {
                    try { File.Delete(destPath); } catch { }
                }
            }
        }
    }
}
