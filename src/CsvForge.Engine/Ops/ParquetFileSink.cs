using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CsvForge.Engine.Csv;
using Parquet;
using Parquet.Schema;

namespace CsvForge.Engine.Ops;

/// <summary>
/// Writes resolved rows to a Parquet file: all columns as text (every type accepted, nothing rejected), or, with
/// <see cref="ParquetKind"/> declared, as real typed columns that readers and databases can use directly.
///
/// Columnar files are written a row group at a time: the Parquet library's columnar API takes one list per column
/// per write, so rows are buffered per column into reused arrays and flushed every
/// <see cref="_rowGroupRows"/> rows. Memory stays proportional to the row group, not the file, and each group is
/// compressed and written on the row loop's thread.
/// </summary>
public sealed class ParquetFileSink : IRowSink
{
  private readonly OutputFile _file;
  private readonly ParquetKind[] _kinds;
  private readonly int _rowGroupRows;
  // 2^53: every integer at or below this in magnitude has an exact double form and can round-trip, so an Int64
  // column accepts "1234.0" (what spreadsheets export for whole numbers) but refuses "12.5" instead of truncating.
  private const double TwoPow53 = 9007199254740992;
  private ParquetWriter? _writer;
  private Column[] _columns = Array.Empty<Column>();
  private string[] _names = Array.Empty<string>();
  private int _buffered;
  private long _rows;
  private long _extraFieldRows;
  private int _renamedColumns;
  private bool _finished;

  public ParquetFileSink(string path, ParquetKind[]? kinds = null, IEnumerable<string>? protectedPaths = null, int rowGroupRows = 100_000)
  {
    if (rowGroupRows < 1) throw new ArgumentOutOfRangeException(nameof(rowGroupRows), "A row group needs at least one row.");
    _kinds = kinds!;
    _rowGroupRows = rowGroupRows;
    _file = new OutputFile(path, protectedPaths);
  }

  public long RowsWritten => _rows;

  /// <summary>The Parquet column names, after de-duplication and renaming.</summary>
  public IReadOnlyList<string> ColumnNames => _names;

  public IEnumerable<string> Warnings
  {
    get
    {
      if (_renamedColumns > 0)
        yield return $"{_renamedColumns:N0} column names were empty or used more than once, so they were renamed (\"Column 3\", \"Name (2)\") to make a valid Parquet file.";
      if (_extraFieldRows > 0)
        yield return $"{_extraFieldRows:N0} rows had more fields than the header; the extra values were not written to the Parquet file.";
    }
  }

  public void Begin(string[] header)
  {
    // A file with no columns is not a valid Parquet file and reads as a mystery: reject it up front.
    if (header.Length == 0) throw new ParquetValueException("A Parquet file needs at least one column, and this file has no header.");

    _names = UniqueNames(header, out _renamedColumns);
    _columns = new Column[header.Length];
    var fields = new DataField[header.Length];
    for (var i = 0; i < header.Length; i++)
    {
      // A missing or short kinds array leaves the remaining columns as text, so a kinds list may
      // cover only the first columns.
      var kind = _kinds is not null && i < _kinds.Length ? _kinds[i] : ParquetKind.Text;
      // A column can never hold more rows than the group it is flushed in, so allocating more is wasted memory.
      _columns[i] = Column.Create(kind, _names[i], Math.Min(_rowGroupRows, 1024));
      fields[i] = _columns[i].Field;
    }
    _writer = Wait(ParquetWriter.CreateAsync(new ParquetSchema(fields), _file.Stream,
      new ParquetOptions { CompressionMethod = CompressionMethod.Snappy }));
  }

  public void Write(RowBuffer row)
  {
    // Rows with fewer fields are still written; only surplus fields are counted, once per row, not
    // per value.
    if (row.Count > _columns.Length) _extraFieldRows++;
    for (var i = 0; i < _columns.Length; i++) _columns[i].Add(row, i);
    _rows++;
    // The group is flushed as soon as it is full, so no more than rowGroupRows rows are ever
    // buffered.
    if (++_buffered >= _rowGroupRows) FlushGroup();
  }

  public IReadOnlyList<string> Commit()
  {
    // A second Commit (or a Commit after Abort) writes nothing and returns the committed path if
    // there is one, so callers can commit defensively.
    if (_finished) return _file.FinalPath is not null ? new[] { _file.FinalPath } : Array.Empty<string>();
    // Set before any work, so a failed Commit is not retried and Dispose does not abort a second
    // time.
    _finished = true;
    try
    {
      if (_writer is null) throw new System.InvalidOperationException("Begin was not called before Commit.");
      // A partly filled group still has to be written; a file whose row count is an exact multiple
      // of the group size skips this.
      if (_buffered > 0) FlushGroup();
      // Disposing the writer writes the Parquet footer, so the file is readable only after this
      // completes and before the output is committed.
      if (_writer is not null) Wait(_writer.DisposeAsync().AsTask());
      _writer = null;
    }
    catch
    {
      AbortCore();
      throw;
    }
    return new[] { _file.Commit() };
  }

  public void Abort()
  {
    _finished = true;
    AbortCore();
  }

  public void Dispose()
  {
    if (!_finished) Abort();
    _file.Dispose();
  }

  private void AbortCore()
  {
    // Errors while closing are swallowed so the partial file is still removed and the original
    // failure is what surfaces.
    try { if (_writer is not null) Wait(_writer.DisposeAsync().AsTask()); } catch { }
    _writer = null;
    _file.Abort();
  }

  /// <summary>
  /// Writes the buffered rows as one compressed row group, then resets the buffers. The row-group writer must be
  /// flushed before the next group begins; `using` follows the Parquet.Net documentation.
  /// </summary>
  private void FlushGroup()
  {
    // Every column must write exactly count values into this group, so all columns are filled in
    // lockstep by Write.
    using (var group = _writer!.CreateRowGroup())
      foreach (var column in _columns)
        Wait(column.WriteAsync(group, _buffered));
    // Buffers are reset only after every column is written; a failure mid-group leaves them as
    // they were.
    foreach (var column in _columns) column.Reset();
    _buffered = 0;
  }

  // The row loop is synchronous, so block on the library's tasks here deliberately.
  private static void Wait(Task task) => task.GetAwaiter().GetResult();
  private static T Wait<T>(Task<T> task) => task.GetAwaiter().GetResult();

  /// <summary>
  /// Builds a valid, non-colliding Parquet column list from a CSV header: blank or duplicate names get a generated
  /// "Column N" or a " (2)" suffix, because Parquet requires every column name to be unique.
  /// </summary>
  internal static string[] UniqueNames(string[] header, out int renamed)
  {
    renamed = 0;
    var result = new string[header.Length];
    // Comparison ignores case, so "Name" and "name" count as duplicates. For ["A", "a", ""] the
    // result is "A", "a (2)", "Column 3", with renamed = 2.
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Holds every non-blank original name, so a generated name never takes one that a later column
    // uses as written.
    var taken = new HashSet<string>(header.Where(h => !string.IsNullOrWhiteSpace(h)), StringComparer.OrdinalIgnoreCase);
    for (var i = 0; i < header.Length; i++)
    {
      var candidate = header[i];
      var blank = string.IsNullOrWhiteSpace(candidate);
      if (!blank && seen.Add(candidate))
      {
        result[i] = candidate;
        continue;
      }
      var baseName = blank ? $"Column {i + 1}" : candidate;
      var name = baseName;
      // Tries " (2)", " (3)" and so on until the name is free among both the names already
      // assigned and the original header.
      for (var attempt = 2; seen.Contains(name) || taken.Contains(name); attempt++) name = $"{baseName} ({attempt})";
      seen.Add(name);
      result[i] = name;
      renamed++;
    }
    return result;
  }

  /// <summary>One typed column: owns its field schema, its reusable value buffer, and how a field becomes a value.</summary>
  private abstract class Column
  {
    public required global::Parquet.Schema.DataField Field { get; init; }
    public required string Name { get; init; }

    public static Column Create(ParquetKind kind, string name, int capacity) => kind switch
    {
      ParquetKind.Text => new TextColumn(capacity) { Name = name, Field = new DataField<string>(name, true) },
      ParquetKind.Int64 => new TypedColumn<long>(capacity, TryInt64, "Int64 (whole number)") { Name = name, Field = new DataField<long?>(name) },
      ParquetKind.Double => new TypedColumn<double>(capacity, TryDouble, "Double (number)") { Name = name, Field = new DataField<double?>(name) },
      ParquetKind.Boolean => new TypedColumn<bool>(capacity, TryBool, "Boolean (true/false)") { Name = name, Field = new DataField<bool?>(name) },
      ParquetKind.Date => new TypedColumn<DateOnly>(capacity, TryDate, "Date") { Name = name, Field = new DataField<DateOnly?>(name) },
      // A timestamp not adjusted to UTC, in microseconds: the wall time is stored as resolved.
      ParquetKind.Timestamp => new TypedColumn<DateTime>(capacity, TryTimestamp, "Timestamp (date and time)") { Name = name,
        Field = new DateTimeDataField(name, DateTimeFormat.Timestamp, false,
          DateTimeTimeUnit.Micros, true) },
      _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    public abstract void Add(RowBuffer row, int index);
    public abstract Task WriteAsync(ParquetRowGroupWriter group, int count);
    public abstract void Reset();
  }

  private sealed class TextColumn : Column
  {
    private string[] _values;
    private int _count;

    public TextColumn(int capacity) => _values = new string[capacity];

    public override void Add(RowBuffer row, int index)
    {
      // Capacity doubles when a group outgrows the initial size, which is capped at 1024.
      if (_count == _values.Length) Array.Resize(ref _values, _values.Length * 2);
      // A field containing quotes or separators is still a plain string once resolved.
      _values[_count++] = row.GetString(index);
    }

    public override Task WriteAsync(ParquetRowGroupWriter group, int count) => group.WriteAsync(Field, new ArraySegment<string>(_values, 0, count));

    public override void Reset()
    {
      // Drops string references so the previous group's text can be collected; entries beyond
      // _count are never read.
      Array.Clear(_values, 0, _count);
      _count = 0;
    }
  }

  /// <summary>
  /// A typed column. The writer takes one contiguous value list per column per row group. Empty fields become nulls;
  /// a field that cannot be parsed as the declared type is rejected with a clear error rather than guessed at.
  /// </summary>
  private sealed class TypedColumn<T>(int capacity, TryParseField<T> parse, string typeName) : Column where T : struct
  {
    private T?[] _values = new T?[capacity];
    private int _count;

    public override void Add(RowBuffer row, int index)
    {
      var field = row.Field(index);
      T? value = null;
      // A blank or whitespace-only field is stored as null rather than parsed, for every typed
      // kind.
      if (!IsBlank(field))
      {
        if (!parse(field, out var parsed))
        {
          // RowNumber of zero or less means the source row is unknown, so no number is shown.
          var where = row.RowNumber > 0 ? $"Data row {row.RowNumber:N0}" : "A row";
          throw new ParquetValueException($"{where}, column \"{Name}\": the value is not a valid {typeName}, "
            + "so it cannot be written to a Parquet column of that type. Export the column as text instead.");
        }
        value = parsed;
      }
      if (_count == _values.Length) Array.Resize(ref _values, _values.Length * 2);
      _values[_count++] = value;
    }

    public override Task WriteAsync(ParquetRowGroupWriter group, int count) => group.WriteAsync<T>(Field, _values.AsMemory(0, count));

    /// <summary>
    /// Old values need no clearing: they are structs, and each slot is overwritten before it is
    /// read again.
    /// </summary>
    public override void Reset() => _count = 0;
  }

  private delegate bool TryParseField<T>(ReadOnlySpan<byte> field, out T value);

  /// <summary>True when a field holds nothing but whitespace.</summary>
  private static bool IsBlank(ReadOnlySpan<byte> field)
  {
    foreach (var b in field)
      if (b is not (9 or 10 or 13 or 32)) return false;
    return true;
  }

  private static bool IsSpace(byte b) => b is (9 or 10 or 13 or 32);

  /// <summary>
  /// An Int64 field: a plain integer, or a number that is exactly whole (how spreadsheets export whole numbers, so
  /// "1234.0" is accepted). A fraction, an overflow, or a magnitude beyond 2^53 is rejected rather than truncated.
  /// </summary>
  private static bool TryInt64(ReadOnlySpan<byte> field, out long value)
  {
    // Plain integers go through the exact integer parser first, so the full Int64 range is kept
    // without passing through double.
    if (long.TryParse(field, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return true;
    // The fallback accepts only whole values within 2^53: "1234.0" gives 1234, while "12.5" is
    // refused.
    if (NumberParser.TryParse(field, out var number) && number == Math.Floor(number) && Math.Abs(number) <= TwoPow53)
    {
      value = (long)number;
      return true;
    }
    value = 0;
    return false;
  }

  /// <summary>
  /// A Double field: any finite number the number parser takes. NaN and infinity are not numbers a column should
  /// hold.
  /// </summary>
  private static bool TryDouble(ReadOnlySpan<byte> field, out double value) =>
    NumberParser.TryParse(field, out value) && double.IsFinite(value);

  /// <summary>A Boolean field: true/false, yes/no, y/n, or 1/0, case-insensitively.</summary>
  private static bool TryBool(ReadOnlySpan<byte> field, out bool value)
  {
    Span<char> chars = stackalloc char[8];
    value = false;
    var s = field;
    while (s.Length > 0 && IsSpace(s[0])) s = s[1..];
    while (s.Length > 0 && IsSpace(s[^1])) s = s[..^1];
    // "false" is the longest accepted word, so anything over five bytes after trimming cannot
    // match, and five bytes always fit the eight-char buffer.
    if (s.Length == 0 || s.Length > 5) return false;
    var text = chars[..Encoding.UTF8.GetChars(s, chars)];
    if (text.Equals("true".AsSpan(), StringComparison.OrdinalIgnoreCase) || text.Equals("yes".AsSpan(), StringComparison.OrdinalIgnoreCase)
      || text.Equals("y".AsSpan(), StringComparison.OrdinalIgnoreCase) || text.SequenceEqual("1".AsSpan()))
    { value = true; return true; }
    return text.Equals("false".AsSpan(), StringComparison.OrdinalIgnoreCase) || text.Equals("no".AsSpan(), StringComparison.OrdinalIgnoreCase)
      || text.Equals("n".AsSpan(), StringComparison.OrdinalIgnoreCase) || text.SequenceEqual("0".AsSpan());
  }

  /// <summary>
  /// A Date or timestamp field, through the same parser the date recipes use. An instant with a known kind is
  /// converted to UTC before its wall time is taken.
  /// </summary>
  private static bool TryDateTime(ReadOnlySpan<byte> field, out DateTime value)
  {
    // The date parser takes a string, so the field is decoded first.
    if (!Recipes.DateParser.TryParse(Encoding.UTF8.GetString(field), out value)) return false;
    // Local and UTC instants are both normalized to UTC; an unspecified value keeps its wall time
    // unchanged.
    if (value.Kind != DateTimeKind.Unspecified) value = value.ToUniversalTime();
    value = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
    return true;
  }

  private static bool TryDate(ReadOnlySpan<byte> field, out DateOnly value)
  {
    // The time of day is dropped, so "2020-01-02 23:59" and "2020-01-02" give the same date.
    if (TryDateTime(field, out var dateTime)) { value = DateOnly.FromDateTime(dateTime); return true; }
    value = default;
    return false;
  }

  private static bool TryTimestamp(ReadOnlySpan<byte> field, out DateTime value) => TryDateTime(field, out value);
}
