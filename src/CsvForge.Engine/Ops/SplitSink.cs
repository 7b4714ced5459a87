using CsvForge.Engine.Csv;
using CsvForge.Engine.Recipes;

namespace CsvForge.Engine.Ops;

/// <summary>Splits a CSV file into several smaller csv files.</summary>
/// <remarks>
/// Rows go into the current part until the part is full, and then the next
/// part is started. That way no row is ever split in two.
/// Every part gets the same header, so each one opens on its own.
/// You split by a number of rows or by a size in MB. Excel output can only be
/// split by rows.
/// When you split on a column there is one part per value, and the value is
/// put in the part's file name.
/// </remarks>
public sealed class SplitSink : IRowSink
{
    private readonly SplitSpec _spec;
    private readonly string _folder;
    private readonly string _baseName;
    private readonly string _ext;
    /// <summary>
    /// When set, every part is made through this factory and the sink behaves as spreadsheet
    /// output.
    /// </summary>
    private readonly Func<string, IRowSink>? _partFactory;
    private readonly WriterOptions _options;
    private readonly bool _xlsx;
    private readonly HashSet<string> _protected;
    private string[] _header = Array.Empty<string>();
    private readonly List<Part> _parts = [];
    // Only this many part files are open at one time, because there is a
    // limit on how many a program can have open, and a file with thousands of
    // groups would hit it. The least recently used one is closed when it
    // has to be, and is opened again by appending to it.
    private const int MaxOpen = 200;
    /// <summary>
    /// Split by column throws once a new value would make more than this many parts, before any
    /// file for it is made.
    /// </summary>
    private const int MaxValues = 5000;
    private Part? _current;
    private readonly Dictionary<string, Part> _byValue = new(StringComparer.Ordinal);
    private int _keyColumn = -1;
    private long _tick;
    private IRowSink? _xlsxCurrent;
    private readonly List<IRowSink> _xlsxParts = [];

    public SplitSink(SplitSpec spec, string folder, string baseName, string extension,
                     WriterOptions options, bool xlsx, IEnumerable<string> protectedPaths,
                     Func<string, IRowSink>? partFactory = null)
    {
        _partFactory = partFactory;
        // A part factory forces the spreadsheet path, so the rows, size and column checks in
        // WriteXlsx apply to it.
        if (partFactory is not null) xlsx = true;
        _spec = spec;
        _folder = folder;
        _baseName = baseName;
        _ext = extension;
        _options = options;
        _xlsx = xlsx;
        // Paths are compared in full form and without case, so a relative or differently cased
        // name still matches a source file.
        _protected = new HashSet<string>(protectedPaths.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
        Directory.CreateDirectory(folder);
    }

    public long RowsWritten { get; private set; }

    public IEnumerable<string> Warnings
    {
        get
        {
            foreach (var w in _xlsxParts.SelectMany(p => p.Warnings)) yield return w;
            // Counts from parts already closed plus those still open, so a part closed and
            // reopened is not counted twice.
            long u = _unmappable + _parts.Where(p => p.Writer is not null).Sum(p => p.Writer!.UnmappableCharacters);
            if (u > 0) yield return $"{u:N0} characters cannot be stored in Windows-1252 and were written as ?. Choose UTF-8 to keep them.";
        }
    }

    public void Begin(string[] header)
    {
        _header = header;
        if (_spec.By.Equals("column", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(_spec.Column))
                throw new RecipeException("Split by column needs a column name.");
            // Only the key column's name is checked here; rows and size limits are checked in
            // their own branches.
            _keyColumn = ColumnResolver.Find(header, _spec.Column!);
        }
        else if (_spec.By.Equals("rows", StringComparison.OrdinalIgnoreCase))
        {
            if (_spec.Rows < 1) throw new RecipeException("Split by rows needs a number of rows of at least 1.");
        }
        else if (_spec.By.Equals("size", StringComparison.OrdinalIgnoreCase))
        {
            if (_spec.SizeMb < 1) throw new RecipeException("Split by size needs a size of at least 1 MB.");
        }
        else throw new RecipeException($"Unknown split kind \"{_spec.By}\". Use rows, size or column.");
    }

    public void Write(RowBuffer row)
    {
        RowsWritten++;
        // Spreadsheet output keeps its own parts and never uses the CSV part list.
        if (_xlsx) { WriteXlsx(row); return; }
        Part part;
        if (_spec.By.Equals("column", StringComparison.OrdinalIgnoreCase))
        {
            string value = row.GetString(_keyColumn);
            // Values are compared by ordinal, so "A" and "a" each get their own part; their file
            // names can still collide and are then numbered at commit.
            if (!_byValue.TryGetValue(value, out var existing))
            {
                if (_byValue.Count >= MaxValues)
                    throw new RecipeException($"The column has more than {MaxValues:N0} different values, so splitting " +
                                              "by it would make too many files. Choose another column.");
                existing = NewPart(OutputFile.SafeName(value, "(blank)"));
                _byValue[value] = existing;
            }
            part = existing;
        }
        else
        {
            bool byCount = _spec.By.Equals("rows", StringComparison.OrdinalIgnoreCase);
            // A part is full when it reaches the limit, so a new row starts a new part; with rows
            // = 1000, row 1001 opens part0002. The size check uses the writer's running estimate,
            // so a part can go past the size by up to one row.
            if (_current is null || (byCount ? _current.Rows >= _spec.Rows
                                              : _current.Writer!.ApproxBytes >= _spec.SizeMb * 1024L * 1024L))
            {
                // Only one part is open in row or size mode, so the finished part is closed before
                // the next starts.
                CloseWriter(_current);
                // Part numbers count from 1 with four digits, such as part0001; past 9999 they
                // simply get wider.
                _current = NewPart($"part{_parts.Count + 1:D4}");
            }
            part = _current;
        }
        Open(part);
        part.Writer!.WriteRow(row);
        part.Rows++;
    }

    private void WriteXlsx(RowBuffer row)
    {
        if (_spec.By.Equals("column", StringComparison.OrdinalIgnoreCase))
            throw new RecipeException("Splitting by column is only available for CSV and TSV output. Choose csv or tsv as the output format.");
        if (_spec.By.Equals("size", StringComparison.OrdinalIgnoreCase))
            throw new RecipeException("Splitting by size is only available for CSV and TSV output.");
        // Checked again here because the spreadsheet path is taken before any Begin rule could be
        // relied on for a forced factory.
        if (_spec.Rows < 1) throw new RecipeException("Split by rows needs a number of rows of at least 1.");
        // Each spreadsheet part counts its own rows, so a part is full at exactly the number asked
        // for.
        if (_xlsxCurrent is null || _xlsxCurrent.RowsWritten >= _spec.Rows)
        {
            string file = Path.Combine(_folder, $"{_baseName}_part{_xlsxParts.Count + 1:D4}{_ext}");
            _xlsxCurrent = _partFactory is not null
                ? _partFactory(file)
                : new XlsxFileSink(file, _protected);
            _xlsxCurrent.Begin(_header);
            _xlsxParts.Add(_xlsxCurrent);
        }
        _xlsxCurrent.Write(row);
    }

    private long _unmappable;

    private Part NewPart(string suffix)
    {
        string final = Path.Combine(_folder, _baseName + "_" + suffix + _ext);
        // Refuses a part whose name would land on a source file, before any temporary file is
        // made.
        if (_protected.Contains(Path.GetFullPath(final)))
            throw new InvalidOperationException("The output file is the same as an input file. CsvForge never overwrites a source file.");
        var p = new Part
        {
            Final = final,
            Temp = Path.Combine(_folder, Path.GetFileName(final) + "." + Guid.NewGuid().ToString("N")[..8] + ".cfwrite"),
        };
        _parts.Add(p);
        return p;
    }

    private void Open(Part p)
    {
        p.LastUse = ++_tick;
        if (p.Writer is not null) return;
        // The current part is never the one closed, so the row about to be written still has an
        // open writer.
        if (_parts.Count(x => x.Writer is not null) >= MaxOpen)
            CloseWriter(_parts.Where(x => x.Writer is not null && x != _current).OrderBy(x => x.LastUse).First());
        // A split file is written to a temporary file the same way as any other,
        // so a part that had to be closed and opened again appends instead.
        bool fresh = !File.Exists(p.Temp);
        // CreateNew fails if a temp file of the same name already exists rather than writing over
        // it.
        p.Stream = new FileStream(p.Temp, fresh ? FileMode.CreateNew : FileMode.Append, FileAccess.Write, FileShare.None, 64 * 1024);
        // A BOM and the header both belong at the front, so neither is written
        // again at a resume.
        WriterOptions opt = fresh ? _options : _options with
        {
            Encoding = _options.Encoding == OutputEncoding.Utf8Bom ? OutputEncoding.Utf8 : _options.Encoding,
        };
        p.Writer = new RowWriter(p.Stream, opt);
        if (fresh) p.Writer.WriteRow(_header);
        else if (_options.Encoding == OutputEncoding.Utf16Le) p.Writer.SuppressBom();
    }

    private void CloseWriter(Part? p)
    {
        if (p?.Writer is null) return;
        p.Writer.Flush();
        _unmappable += p.Writer.UnmappableCharacters;
        p.Stream!.Dispose();
        p.Writer = null;
        p.Stream = null;
    }

    public IReadOnlyList<string> Commit()
    {
        if (_xlsx)
        {
            var done = new List<string>();
            foreach (var x in _xlsxParts) done.AddRange(x.Commit());
            return done;
        }
        // Every writer is flushed and closed before any move, as an open file could not be
        // renamed.
        foreach (var p in _parts) CloseWriter(p);
        var names = new List<string>();
        foreach (var p in _parts)
        {
            // An existing file is kept, and the new one gets a number rather
            // than a timestamp, so two files made in the same second still
            // each get a name of their own.
            string final = p.Final;
            int n = 2;
            while (true)
            {
                try
                {
                    File.Move(p.Temp, final);
                    break;
                }
                catch (IOException) when (File.Exists(final))
                {
                    // Tries the base name with 2, 3 and so on until a free name is found.
                    final = OutputFile.Unique(p.Final, n++);
                }
            }
            names.Add(final);
        }
        // Cleared so a later Abort or Dispose does not delete files that are now in place.
        _parts.Clear();
        return names;
    }

    public void Abort()
    {
        foreach (var x in _xlsxParts) x.Abort();
        foreach (var p in _parts)
        {
            // Each step is tried on its own so one failure does not leave the other temp files
            // behind.
            try { p.Writer?.Flush(); } catch { }
            try { p.Stream?.Dispose(); } catch { }
            try { File.Delete(p.Temp); } catch { }
        }
        _parts.Clear();
    }

    public void Dispose() => Abort();

    private sealed class Part
    {
        public required string Temp;
        public required string Final;
        public FileStream? Stream;
        public RowWriter? Writer;
        public long Rows;
        public long LastUse;
    }
}
