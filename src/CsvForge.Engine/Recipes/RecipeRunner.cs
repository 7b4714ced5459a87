/*
 * Turns a recipe and one or more input files into output files in one or two streaming passes. Run
 * validates the inputs and opens one CsvSource per file. It merges their headers through
 * BuildHeader, compiles the steps against that header, and resolves the output location and
 * format. When the recipe deduplicates, FindDuplicates first reads every row and marks duplicate
 * row positions in a bit set, which the main pass then reads. In the main pass rows go through the
 * Before steps, the duplicate check, the After steps and an optional external sort with its
 * AfterSort steps, then into the sink; outputs are committed only at the end.
 */
using System.Diagnostics;
using CsvForge.Engine.Csv;
using CsvForge.Engine.Ops;

namespace CsvForge.Engine.Recipes;

/// <summary>
/// Runs a recipe: opens the inputs, compiles the pipeline, streams every row through it and writes
/// the result. Nothing is loaded whole; the sorter and the duplicate finder have a memory budget
/// and fall back to disk.
/// </summary>
public static class RecipeRunner
{
    /// <summary>Run a recipe; <paramref name="inputs"/> overrides the recipe's input paths.</summary>
    public static RunResult Run(Recipe recipe, IReadOnlyList<string> inputs, RunOptions? options = null)
    {
        options ??= new RunOptions();
        var stopwatch = Stopwatch.StartNew();
        // Every input is checked for existence before any file is opened, so a missing second file
        // fails before the first is touched.
        if (inputs.Count == 0) throw new RecipeException("No input file was given.");
        if (inputs.Count > 1 && !recipe.Input.Merge)
            throw new RecipeException("This recipe works on one file. To append several files, set \"merge\": true in the recipe's input section.");
        foreach (var input in inputs)
            if (!File.Exists(input)) throw new FileNotFoundException($"The file \"{input}\" was not found.", input);

        var openOptions = ToOpenOptions(recipe.Input);
        var sources = new List<CsvSource>();
        var result = new RunResult();
        IRowSink? sink = null;
        IRowSink? duplicateSink = null;
        IRowSink? rejectSink = null;
        ExternalSorter? sorter = null;
        try
        {
            foreach (var input in inputs)
                sources.Add(CsvSource.Open(input, openOptions, options.TempFolder, options.Progress, options.Ct));

            // Header: the output columns are known before any row is read, so a typo in a column
            // name is an error for the whole run, and the whole pass writes through one set of column
            // indexes into each file.
            var (header, columnMaps) = BuildHeader(sources, recipe.Input, result.Warnings);
            var pipeline = PipelineCompiler.Compile(recipe.Steps, header);
            result.Warnings.AddRange(pipeline.Warnings);
            result.OutputHeader = pipeline.OutputHeader;

            var (folder, baseName, extension, format) = ResolveOutput(recipe, inputs, options);
            // Full paths of every input, handed to each file sink created below.
            var protectedPaths = inputs.Select(Path.GetFullPath).ToList();
            // Delimiter, encoding and line ending default to what was detected in the first input
            // only.
            var writerOptions = ToWriterOptions(recipe.Output, sources[0].Dialect, format);

            // Duplicates are found in a first pass over the inputs, without rewriting them: the
            // second pass then streams each row into the right bucket, so memory stays at one row.
            LongBitSet? duplicates = null;
            // The duplicate pass runs before any sink exists, so a failure there leaves no output
            // begun.
            if (pipeline.Dedupe is not null)
                duplicates = FindDuplicates(sources, columnMaps, recipe.Input.SourceColumn, pipeline, options, result);

            sink = CreateSink(recipe.Output, folder, baseName, extension, format, writerOptions, protectedPaths, options.OutputPath);
            // Threaded is nullable; only an explicit true wraps the sink, and null or false writes
            // on this thread.
            if (options.Threaded == true) sink = new AsyncSink(sink);
            sink.Begin(pipeline.OutputHeader);
            pipeline.StartCounting();
            if (pipeline.Rejecting is { } rejecting)
            {
                // Rejected rows are written as text even when the main output is xlsx or parquet:
                // tsv output gives a .tsv reject file, every other format gives .csv.
                var rejectExtension = format == "tsv" ? ".tsv" : ".csv";
                rejectSink = new CsvFileSink(Path.Combine(folder, baseName + "_invalid" + rejectExtension), writerOptions, protectedPaths);
                // Rejected rows keep the columns they had at the rejecting step, followed by a row
                // number and a problem text.
                rejectSink.Begin([.. rejecting.HeaderAtStep, "_row", "_problem"]);
                rejecting.Rejects = rejectSink;
            }
            if (pipeline.Sort is not null)
            {
                var sortBudget = options.SortChunkBytes
                    ?? Math.Clamp(options.MemoryBudgetBytes / 4, 32L << 20, 512L << 20);
                sorter = new ExternalSorter(pipeline.Sort, sortBudget, options.TempFolder
                    ?? Path.Combine(Path.GetTempPath(), "CsvForge"), options.Progress, options.Ct);
            }
            if (pipeline.Dedupe?.WriteDuplicates == true)
            {
                var dupSink = new CsvFileSink(Path.Combine(folder, baseName + "_duplicates" + (format == "tsv" ? ".tsv" : ".csv")), writerOptions, protectedPaths);
                duplicateSink = dupSink;
                dupSink.Begin(pipeline.HeaderAtDedupe);
            }

            var row = new RowBuffer();
            long rowIndex = 0;
            long rejected = 0;
            // columnMaps is null when there is a single input, and that null is passed on as is.
            using (var feed = new RowFeed(sources!, columnMaps!, recipe.Input.SourceColumn, options.Limits,
                pipeline.Dedupe is null ? "Working" : "Writing", options.Progress, options.Ct, options.Threaded))
            {
                while (feed.Next(row))
                {
                    // A row dropped by the Before steps does not advance rowIndex, mirroring the
                    // first pass in FindDuplicates. Both passes must filter the same rows in the
                    // same order, or every bit after the first difference would point at the wrong
                    // row.
                    if (!CompiledPipeline.Run(pipeline.Before, row)) { rejected++; continue; }

                    if (duplicates is not null)
                    {
                        // The bit at this position was set by the first pass for rows that are to
                        // be dropped; which copy of a key is kept depends on the dedupe's KeepLast
                        // setting.
                        if (duplicates.Get(rowIndex++))
                        {
                            // off: a duplicate is simply not written
                            duplicateSink?.Write(row);
                            continue;
                        }
                    }
                    if (!CompiledPipeline.Run(pipeline.After, row)) { rejected++; continue; }
                    // With a sort, rows are held by the sorter and nothing reaches the sink until
                    // the whole input has been read.
                    if (sorter is not null) { sorter.Add(row); continue; }
                    sink.Write(row);
                }
                if (sorter is not null)
                {
                    sorter.Complete();
                    result.SortRuns = sorter.Runs;
                    // AfterSort steps run on rows in sorted order; rows they drop are counted with
                    // the other filtered rows.
                    while (sorter.Next(row))
                        if (CompiledPipeline.Run(pipeline.AfterSort, row)) sink.Write(row); else rejected++;
                }
                // These counts come from the main pass's feed.
                result.RowsRead = feed.RowsRead;
                result.BlankRows = feed.BlankRows;
                result.RaggedRows = feed.RaggedRows;
                if (feed.UnterminatedQuotes > 0)
                    result.Warnings.Add($"{feed.UnterminatedQuotes:N0} quoted value(s) were not closed before the end of the file; the rest of the file was taken as that value.");
            }
            result.RowsFilteredOut = rejected;
            result.DuplicatesRemoved = duplicates?.Count ?? 0;
            result.RowsWritten = sink.RowsWritten;
            if (result.RaggedRows > 0)
                result.Warnings.Add($"{result.RaggedRows:N0} rows had a different number of fields than the header; they were kept as they are.");
            foreach (var step in pipeline.Reporters)
                result.Warnings.AddRange(step.Report());
            result.RowsRejected = pipeline.Rejecting?.Rejected ?? 0;

            // commit the outputs: the last thing done, so a failed run leaves nothing finished behind
            result.Files.AddRange(sink.Commit());
            if (duplicateSink is not null) result.Files.AddRange(duplicateSink.Commit());
            if (rejectSink is not null) result.Files.AddRange(rejectSink.Commit());
            result.Warnings.AddRange(sink.Warnings);
            if (duplicateSink is not null) result.Warnings.AddRange(duplicateSink.Warnings);
            if (rejectSink is not null) result.Warnings.AddRange(rejectSink.Warnings);
            // Clearing the references keeps the finally block from aborting outputs that are
            // already committed; the sorter and sources are still disposed.
            sink = null;
            duplicateSink = null;
            rejectSink = null;
            result.Elapsed = stopwatch.Elapsed;
            return result;
        }
        finally
        {
            // Reached with non-null sinks only when the run failed or threw before commit; each
            // sink is aborted, then disposed.
            sink?.Abort();
            sink?.Dispose();
            duplicateSink?.Abort();
            duplicateSink?.Dispose();
            rejectSink?.Abort();
            rejectSink?.Dispose();
            sorter?.Dispose();
            foreach (var source in sources) source.Dispose();
        }
    }

    /// <summary>
    /// Which rows are duplicates: the hashes are kept in memory while they fit the memory budget,
    /// and past that go to the partition store on disk. A second pass performs the removal.
    /// </summary>
    static LongBitSet FindDuplicates(List<CsvSource> sources, int[][]? maps, bool sourceColumn,
        CompiledPipeline pipeline, RunOptions o, RunResult result)
    {
        var spec = pipeline.Dedupe!;
        // The row estimate picks between the in-memory table and disk partitions; the table works
        // to 80% of its key capacity. For example, with room for 1,000,000 keys, an estimate above
        // 800,000 rows goes straight to disk.
        var estimated = sources.Sum(s => s.EstimateRows());
        var maxKeys = KeyTable.MaxKeysForBudget(o.MemoryBudgetBytes);
        var useDisk = o.ForceExternalDedupe || estimated > maxKeys * 8 / 10;
        // A MemoryBudgetException from the in-memory table switches to disk and restarts the whole
        // pass from the first row with a fresh bit set. Once on disk the filter no longer matches,
        // so a second failure propagates.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                var dups = new LongBitSet();
                // Rows are hashed on the dedupe key columns, with the spec's trim and ignore-case
                // choices, into a hash plus a check value.
                var hasher = new KeyHasher(spec.KeyColumns, spec.Trim, spec.IgnoreCase);
                var row = new RowBuffer();
                long rowIndex = 0;

                var tempRoot = o.TempFolder ?? Path.Combine(Path.GetTempPath(), "CsvForge");
                Directory.CreateDirectory(tempRoot);
                var maxSlots = KeyTable.MaxSlotsForBudget(o.MemoryBudgetBytes);
                var store = useDisk
                    ? new PartitionStore(tempRoot, PartitionStore.PartitionsFor(Math.Max(estimated, 1), maxKeys))
                    : null;
                // The table is sized to the estimate but never past the budget's key count; both
                // finders write into the same bit set.
                var table = useDisk ? null : new DupFinder(Math.Min(estimated, maxKeys), spec.KeepLast, dups, maxSlots);
                try
                {
                    using var feed = new RowFeed(sources, maps, sourceColumn, o.Limits, "Finding duplicate rows", o.Progress, o.Ct, o.Threaded);
                    while (feed.Next(row))
                    {
                        // Only rows that pass the Before steps get a row index here, matching the
                        // numbering in Run's main pass.
                        if (!CompiledPipeline.Run(pipeline.Before, row)) continue;
                        var (hash, check) = hasher.Hash(row);
                        if (store is not null) store.Add(hash, check, rowIndex);
                        else table!.Add(hash, check, rowIndex);
                        rowIndex++;
                    }
                    if (store is null)
                    {
                        result.UsedDiskPartitions = useDisk;
                        return dups;
                    }

                    // Each partition fits in the budget on its own, so the duplicate tables for the
                    // partitions are not alive at the same time.
                    store.ForEachPartition((count, records) =>
                    {
                        // Each partition gets its own finder sized to that partition's record
                        // count, marking bits in the shared set by the stored row index.
                        var inner = new DupFinder(count, spec.KeepLast, dups, maxSlots);
                        foreach (var (hash, check, index) in records) inner.Add(hash, check, index);
                    }, o.Ct);
                    result.UsedDiskPartitions = useDisk;
                    return dups;
                }
                finally { store?.Dispose(); }
            }
            catch (MemoryBudgetException) when (!useDisk)
            {
                // The estimate above is rough; if the table still does not fit, restart on disk.
                useDisk = true;
            }
        }
    }

    /// <summary>Columns of the output: the input's columns, then the source column.</summary>
    internal static (string[] header, int[][] maps) BuildHeader(List<CsvSource> sources, RecipeInput input,
        List<string> warnings)
    {
        var extra = input.SourceColumn ? new[] { "_source_file" } : Array.Empty<string>();
        // A single file keeps its header exactly, and no column map is built for it.
        if (sources.Count == 1) return ([.. sources[0].Header, .. extra], null!);

        var mode = (input.Headers ?? "union").Trim().ToLowerInvariant();
        if (mode == "position")
        {
            var width = sources.Max(s => s.Header.Length);
            var first = sources[0].Header;
            // Position mode names columns after the first file and fills the positions it lacks
            // with 1-based numbers. For example, a first file with three columns and a widest file
            // with five gives A, B, C, Column 4, Column 5.
            var header = Enumerable.Range(0, width).Select(i => i < first.Length ? first[i] : "Column " + (i + 1)).ToArray();
            // Every file gets the identity map over the full width, whatever its own column count.
            return ([.. header, .. extra], sources.Select(s => Enumerable.Range(0, width).ToArray()).ToArray());
        }
        if (mode == "strict")
        {
            var first = sources[0].Header;
            foreach (var source in sources.Skip(1))
            {
                // Strict mode needs equal column counts and pairwise equal names, ignoring
                // surrounding spaces and case; the first file's spelling is kept.
                if (source.Header.Length != first.Length ||
                    !source.Header.Zip(first).All(p => string.Equals(p.First.Trim(), p.Second.Trim(), StringComparison.OrdinalIgnoreCase)))
                    throw new RecipeException($"The columns of \"{source.DisplayName}\" are not the same as in \"{sources[0].DisplayName}\". Merge them with \"union\" headers to combine different columns.");
            }
            return ([.. first, .. extra], sources.Select(_ => Enumerable.Range(0, first.Length).ToArray()).ToArray());
        }
        if (mode != "union") throw new RecipeException("input.headers must be \"union\", \"strict\" or \"position\".");

        var union = new List<string>();
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var maps = new List<int[]>();
        foreach (var source in sources)
        {
            var map = new int[source.Header.Length];
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < source.Header.Length; i++)
            {
                var name = source.Header[i].Trim();
                // A name's second and later appearances within one file are numbered, so they
                // match the same-numbered appearance in another file instead of the first one.
                var occurrence = seen.TryGetValue(name, out var prior) ? prior + 1 : 0;
                seen[name] = occurrence;
                var key = occurrence == 0 ? name : name + "\x1" + occurrence;  // repeated header names stay apart
                if (!index.TryGetValue(key, out var at))
                {
                    at = union.Count;
                    index[key] = at;
                    // The union keeps the first file's spelling of a name, spaces included, while
                    // matching is done on trimmed names without regard to case.
                    union.Add(source.Header[i]);
                }
                map[i] = at;
            }
            maps.Add(map);
        }
        var rowMaps = new List<int[]>();
        foreach (var map in maps)
        {
            // Inverts each file's map, giving for each union column the field index in that file,
            // or -1 where the file lacks the column. For example, with files [id, name] and [Name,
            // email, ID], the union is [id, name, email] and the second file's row map is [2, 0,
            // 1].
            var toRow = Enumerable.Repeat(-1, union.Count).ToArray();
            for (int i = 0; i < map.Length; i++) if (toRow[map[i]] < 0) toRow[map[i]] = i;
            rowMaps.Add(toRow);
        }
        // The warning is raised when any file's own column count differs from the union's,
        // including files with equal counts but different names.
        if (sources.Any(s => s.Header.Length != union.Count))
            warnings.Add($"The files do not have the same columns: the merged file has {union.Count} columns; missing values are empty.");
        return ([.. union, .. extra], rowMaps.ToArray());
    }

    /// <summary>Where the output goes and how it is named.</summary>
    static (string folder, string baseName, string extension, string format) ResolveOutput(Recipe r,
        IReadOnlyList<string> inputs, RunOptions o)
    {
        var format = (r.Output.Format ?? "csv").Trim().ToLowerInvariant();
        if (format is not ("csv" or "tsv" or "xlsx" or "parquet")) throw new RecipeException("Output format must be csv, tsv, xlsx or parquet.");
        var parquetTypes = (r.Output.ParquetTypes ?? "text").Trim().ToLowerInvariant();
        // parquetTypes is validated for every format, not only parquet.
        if (parquetTypes is not ("text" or "auto" or "")) throw new RecipeException("\"parquetTypes\" must be text or auto.");

        if (!string.IsNullOrWhiteSpace(o.OutputPath))
        {
            // an exact file path wins
            var path = Path.GetFullPath(o.OutputPath)!;
            var fileExt = Path.GetExtension(path).ToLowerInvariant();
            // The exact path's extension overrides the recipe format; .csv or .txt turns an xlsx,
            // tsv or parquet format into csv. For example, recipe format xlsx with out.txt gives
            // csv written to out.txt, and a path with no extension gets "." plus the format.
            if (fileExt == ".tsv") format = "tsv";
            else if (fileExt == ".xlsx") format = "xlsx";
            else if (fileExt == ".parquet") format = "parquet";
            else if (fileExt is ".csv" or ".txt") format = format is "xlsx" or "tsv" or "parquet" ? "csv" : format;
            return (Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path),
                fileExt.Length == 0 ? "." + format : fileExt, format);
        }
        // The output folder comes from the run option first, then the recipe, then the first
        // input's folder.
        var folder = !string.IsNullOrWhiteSpace(o.OutputFolder) ? o.OutputFolder!
            : !string.IsNullOrWhiteSpace(r.Output.Folder) ? r.Output.Folder!
            : Path.GetDirectoryName(Path.GetFullPath(inputs[0]))!;
        var stem = Path.GetFileNameWithoutExtension(inputs[0]);
        var name = r.Output.Name ?? "{input}_out";
        name = name.Replace("{input}", stem)
                   .Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd"))
                   .Replace("{time}", DateTime.Now.ToString("HHmmss"));
        // If the expanded name cannot be used, the first input's name plus "_out" is the fallback.
        name = OutputFile.SafeName(name, stem + "_out");
        return (Path.GetFullPath(folder), name, "." + format, format);
    }

    static IRowSink CreateSink(RecipeOutput o, string folder, string baseName, string ext, string format,
        WriterOptions wo, List<string> protectedPaths, string? exactPath)
    {
        var auto = (o.ParquetTypes ?? "text").Trim().Equals("auto", StringComparison.OrdinalIgnoreCase);
        if (o.Split is not null)
        {
            // A split output builds each parquet part through this factory, choosing typed or text
            // columns the same way as a single file.
            Func<string, IRowSink>? parquetFactory = format == "parquet"
                ? (p => auto ? new AutoParquetSink(p, protectedPaths) : new ParquetFileSink(p, protectedPaths: protectedPaths))
                : null;
            return new SplitSink(o.Split, folder, baseName, ext, wo, format == "xlsx", protectedPaths, parquetFactory);
        }
        var path = Path.Combine(folder, baseName + ext);
        return format switch
        {
            "xlsx" => new XlsxFileSink(path, protectedPaths),
            "parquet" => auto ? new AutoParquetSink(path, protectedPaths) : new ParquetFileSink(path, protectedPaths: protectedPaths),
            _ => new CsvFileSink(path, wo, protectedPaths),
        };
    }

    /// <summary>The output file's dialect: delimiter, encoding and line ending.</summary>
    internal static WriterOptions ToWriterOptions(RecipeOutput o, CsvDialect source, string format)
    {
        var defaults = WriterOptions.LikeSource(source);
        // Without a recipe delimiter, tsv output uses tab and a tab-separated source written as
        // csv switches to comma; otherwise the source's delimiter is kept. "auto" also falls back
        // to the source's delimiter.
        var delimiter = o.Delimiter is null
            ? (format == "tsv" ? (byte)'\t' : (source.Delimiter == (byte)'\t' && format == "csv" ? (byte)',' : defaults.Delimiter))
            : (ParseDelimiter(o.Delimiter) ?? defaults.Delimiter);
        var encoding = (o.Encoding ?? "auto").Trim().ToLowerInvariant() switch
        {
            "auto" or "" => defaults.Encoding == OutputEncoding.Utf8Bom && o.Bom == false
                                ? OutputEncoding.Utf8
                                : (defaults.Encoding == OutputEncoding.Utf8 && o.Bom == true ? OutputEncoding.Utf8Bom : defaults.Encoding),
            "utf8" or "utf-8" => o.Bom == true || (o.Bom is null && source.HasBom) ? OutputEncoding.Utf8Bom : OutputEncoding.Utf8,
            "utf16" or "utf-16" or "utf-16le" => OutputEncoding.Utf16Le,
            "1252" or "ansi" or "windows-1252" => OutputEncoding.Windows1252,
            _ => throw new RecipeException("Output encoding must be auto, utf-8, utf-16 or windows-1252."),
        };
        // Any value other than crlf or lf, unknown ones included, keeps the source's line ending
        // rather than failing.
        var newline = (o.LineEnding ?? "auto").Trim().ToLowerInvariant() switch
        {
            "crlf" => "\r\n",
            "lf" => "\n",
            _ => defaults.Newline,
        };
        return defaults with { Delimiter = delimiter, Encoding = encoding, Newline = newline };
    }

    /// <summary>An input's reading rules.</summary>
    public static OpenOptions ToOpenOptions(RecipeInput input) => new()
    {
        Delimiter = ParseDelimiter(input.Delimiter),
        Encoding = (input.Encoding ?? "auto").Trim().ToLowerInvariant() switch
        {
            "auto" or "" => null,
            "utf8" or "utf-8" => CsvForge.Engine.Csv.SourceEncoding.Utf8,
            "utf16" or "utf-16" or "utf-16le" => CsvForge.Engine.Csv.SourceEncoding.Utf16Le,
            "utf-16be" => CsvForge.Engine.Csv.SourceEncoding.Utf16Be,
            "1252" or "ansi" or "windows-1252" => CsvForge.Engine.Csv.SourceEncoding.Windows1252,
            _ => throw new RecipeException("Input encoding must be auto, utf-8, utf-16 or windows-1252."),
        },
        HasHeader = input.Header,
        SkipLines = input.SkipLines,
        FixedWidth = string.IsNullOrWhiteSpace(input.FixedWidth) ? null : input.FixedWidth,
        Sheet = string.IsNullOrWhiteSpace(input.Sheet) ? null : input.Sheet,
    };

    /// <summary>"auto", "comma", "semicolon", "tab", "pipe" or a single character.</summary>
    public static byte? ParseDelimiter(string? s)
    {
        // Null or blank means detect the delimiter from the file; a lone tab character is the tab
        // delimiter, not blank.
        if (string.IsNullOrWhiteSpace(s)) return s == "\t" ? (byte)'\t' : null;
        // Names are matched after trimming and lowercasing, but the single-character case tests
        // the untrimmed text and takes only an ASCII character. "\\t" is the two-character escape
        // text.
        return s.Trim().ToLowerInvariant() switch
        {
            "auto" => null,
            "comma" or "," => (byte)',',
            "semicolon" or ";" => (byte)';',
            "tab" or "\\t" or "\t" => (byte)'\t',
            "pipe" or "|" => (byte)'|',
            _ when s.Length == 1 && s[0] < 128 => (byte)s[0],
            _ => throw new RecipeException($"\"{s}\" is not a delimiter. Use auto, comma, semicolon, tab, pipe or one character."),
        };
    }
}
