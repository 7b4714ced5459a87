using CsvForge.Engine.Csv;
using CsvForge.Engine.Recipes;

namespace CsvForge.Engine.Ops;

/// <summary>
/// Compares two CSV files that share the same columns: which rows are in the new file but not the
/// old (added), which rows are gone (removed), and for rows that are in both, which compared column
/// changed (with the old value). Columns that exist in only one file are left out of the comparison
/// and reported. Rows are matched by the chosen key columns, or whole rows when there are none.
/// When the estimated row count fits the memory budget it runs in memory. Larger inputs, or runs
/// that force it, are split on disk into hash partitions. Each partition holds its keys of both
/// files and is joined in memory, so memory stays bounded as the files grow. The positions of the
/// added and removed rows are kept in bit sets, so the output can still come out in file order
/// after the partitions are joined.
/// </summary>
public static class CompareJob
{
    public static CompareResult Run(string pathA, string pathB, CompareSpec spec, RunOptions? options = null)
    {
        options ??= new RunOptions();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var res = new CompareResult();

        using var a = CsvSource.Open(pathA, spec.Open, options.TempFolder, options.Progress, options.Ct);
        using var b = CsvSource.Open(pathB, spec.Open, options.TempFolder, options.Progress, options.Ct);

        var common = new List<(string name, int src, int dst)>();
        for (int j = 0; j < b.Header.Length; j++)
        {
            int i = ColumnResolver.FindOrMinusOne(a.Header, b.Header[j]);
            // A column of the old file is paired with the first new-file column that resolves to
            // it, so two new-file headers that resolve to the same old column never both take part
            // in the comparison.
            if (i >= 0 && !common.Any(c => c.src == i))
                common.Add((b.Header[j], i, j));
        }
        if (common.Count == 0)
            throw new RecipeException("The two files have no column name in common, so they cannot be compared.");

        var onlyA = a.Header.Where(h => ColumnResolver.FindOrMinusOne(b.Header, h) < 0).ToList();
        var onlyB = b.Header.Where(h => ColumnResolver.FindOrMinusOne(a.Header, h) < 0).ToList();
        if (onlyA.Count > 0)
            res.Warnings.Add("Columns only in the old file (not compared): " + string.Join(", ", onlyA) + ".");
        if (onlyB.Count > 0)
            res.Warnings.Add("Columns only in the new file (not compared): " + string.Join(", ", onlyB) + ".");

        // The key columns, by their old-file and new-file positions.
        int[] keysA, keysB;
        if (spec.Keys.Count > 0)
        {
            keysA = new int[spec.Keys.Count];
            keysB = new int[spec.Keys.Count];
            for (int k = 0; k < spec.Keys.Count; k++)
            {
                keysB[k] = ColumnResolver.Find(b.Header, spec.Keys[k]);
                // The key is looked up in the new file first and then matched to the old file by
                // the new file's header name, so a key given in any form that resolves against the
                // new header still finds its old-file column.
                keysA[k] = ColumnResolver.FindOrMinusOne(a.Header, b.Header[keysB[k]]);
                if (keysA[k] < 0)
                    throw new ColumnNotFoundException($"The key column \"{spec.Keys[k]}\" is not in the old file. Its columns are: {string.Join(", ", a.Header.Select(h => $"\"{h}\""))}.");
            }
        }
        else
        {
            // With no key columns chosen, every common column is part of the key, so two rows
            // match only when all their common values agree.
            keysA = common.Select(c => c.src).ToArray();
            keysB = common.Select(c => c.dst).ToArray();
        }

        var compared = spec.Columns is { Count: > 0 }
            ? spec.Columns.Select(n =>
              {
                  int dst = ColumnResolver.Find(b.Header, n);
                  var c = common.FirstOrDefault(c => c.dst == dst);
                  // FirstOrDefault returns a default tuple when nothing matches, and its null name
                  // is the sign that the column resolves in the new file but has no old-file
                  // partner.
                  if (c.name == null)
                      throw new ColumnNotFoundException($"The column \"{n}\" is not in both files.");
                  return c;
              }).ToList()
            : common;

        res.KeyColumns = keysB.Select(j => b.Header[j]).ToArray();
        res.ComparedColumns = compared.Select(c => c.name).ToArray();

        var hA = new KeyHasher(keysA, spec.Trim, spec.IgnoreCase);
        var hB = new KeyHasher(keysB, spec.Trim, spec.IgnoreCase);
        // Whole-row hashers over the compared columns, one for each file.
        var whA = new KeyHasher(compared.Select(c => c.src).ToArray(), spec.Trim, spec.IgnoreCase);
        var whB = new KeyHasher(compared.Select(c => c.dst).ToArray(), spec.Trim, spec.IgnoreCase);

        long estimate = Math.Max(a.EstimateRows(), b.EstimateRows());
        // Three quarters of the memory budget goes to the key table, at 32 bytes a slot; the other
        // quarter is left for everything else.
        long maxKeys = KeyTable.MaxKeysForBudget(options.MemoryBudgetBytes / 4 * 3, 32);
        // The in-memory join is used only while the larger estimate stays below 80% of the keys
        // that fit. Above that, or when forced, both files are partitioned on disk.
        bool external = options.ForceExternalDedupe || estimate > maxKeys * 8 / 10;
        res.UsedDiskPartitions = external;

        // Rows of the new file that are new, and rows of the old file that are gone, by position.
        var addedB = new LongBitSet();
        var removedA = new LongBitSet();
        var changed = new List<(long dst, long srcRow)>();

        var joiner = new Joiner(res, addedB, removedA, changed,
            KeyTable.MaxSlotsForBudget(options.MemoryBudgetBytes / 4 * 3, 32));

        string tmp = options.TempFolder ?? Path.Combine(Path.GetTempPath(), "CsvForge");
        Directory.CreateDirectory(tmp);

        // The store files the two inputs are partitioned into by their keys.
        var storeA = external ? new CompareStore(tmp, PartitionStore.PartitionsFor(Math.Max(estimate, 1), maxKeys)) : null;
        // Both stores must have the same partition count, because a key is sent to a partition by
        // its hash modulo the count, and a key of the old file has to land in the same partition
        // number as that key in the new file.
        var storeB = external ? new CompareStore(tmp, storeA!.Count) : null;

        try
        {
            // In memory, one partition covers both files, so the table is opened once here and
            // closed once after the new file has been read.
            if (!external)
                joiner.StartPartition(Math.Min(a.EstimateRows(), maxKeys));

            // The old file: key hash, whole-row hash, and its record number.
            using (var feed = new RowFeed(new[] { a }, null, false, options.Limits, "Reading the old file", options.Progress, options.Ct))
            {
                var buf = new RowBuffer();
                long ord = 0;
                while (feed.Next(buf))
                {
                    var (klo, khi) = hA.Hash(buf);
                    // Only the low half of the whole-row hash is kept, so two different rows that
                    // share those 64 bits are taken as unchanged.
                    ulong rh = whA.Hash(buf).Item1;
                    if (external)
                        storeA!.Add(klo, khi, rh, ord);
                    else
                        joiner.AddA(klo, khi, rh, ord);
                    // The ordinal counts the records the feed returns, starting at 0. The bit sets
                    // and the changed list rely on this, and the output pass numbers rows the same
                    // way so the two passes line up.
                    ord++;
                }
                res.RowsA = ord;
            }

            // The new file: compare each of its rows with what the old file has for the same key.
            using (var feed = new RowFeed(new[] { b }, null, false, options.Limits, "Reading the new file", options.Progress, options.Ct))
            {
                var buf = new RowBuffer();
                long ord = 0;
                while (feed.Next(buf))
                {
                    var (klo, khi) = hB.Hash(buf);
                    ulong rh = whB.Hash(buf).Item1;
                    if (external)
                        storeB!.Add(klo, khi, rh, ord);
                    else
                        joiner.ProbeB(klo, khi, rh, ord);
                    ord++;
                }
                res.RowsB = ord;
            }

            if (!external)
            {
                joiner.FinishPartition();
            }
            else
            {
                // Join the two sides one partition at a time: A's keys go into an in-memory table,
                // B's rows are then looked up in it, and any A key that no one matched is removed.
                for (int p = 0; p < storeA!.Count; p++)
                {
                    options.Ct.ThrowIfCancellationRequested();
                    options.Progress?.Report(new JobProgress("Matching", p, storeA.Count, 0));
                    // The old file's records of this partition are all loaded before any new-file
                    // record is probed, so every probe sees the whole of the old side for its
                    // keys.
                    joiner.StartPartition(storeA.RecordCount(p));
                    foreach (var (klo, khi, rh, ord) in storeA.Read(p))
                        joiner.AddA(klo, khi, rh, ord);
                    foreach (var (klo, khi, rh, ord) in storeB!.Read(p))
                        joiner.ProbeB(klo, khi, rh, ord);
                    joiner.FinishPartition();
                    // Each partition is truncated once it is joined, so disk use falls as the join
                    // goes on.
                    storeA.Clear(p);
                    storeB.Clear(p);
                    MemoryHelper.ReleaseTables();
                }
            }
        }
        finally
        {
            storeA?.Dispose();
            storeB?.Dispose();
        }

        // Every row of the new file is a duplicate key, an added row, a changed row, or unchanged,
        // so the unchanged count is what is left over. The Max guards against going below zero.
        res.Unchanged = Math.Max(0, res.RowsB - res.DuplicateKeysB - res.Added - res.Changed);
        if (res.DuplicateKeysA > 0)
            res.Warnings.Add($"{res.DuplicateKeysA:N0} rows in the old file repeat a key that appears earlier; only the first of each was compared.");
        if (res.DuplicateKeysB > 0)
            res.Warnings.Add($"{res.DuplicateKeysB:N0} rows in the new file repeat a key that appears earlier; only the first of each was compared.");
        if (spec.Keys.Count == 0)
            res.Warnings.Add("No key columns were chosen, so whole rows were compared: a changed value shows as one removed and one added row.");

        // Leaving the try block first means the store files are deleted before the output pass
        // reads both inputs again.
        WriteOutput(a, b, spec, options, res, common.Select(c => (c.name, c.src, c.dst)).ToList(), compared.Select(c => (c.src, c.dst)).ToList(), onlyA, addedB, removedA, changed);
        res.Elapsed = sw.Elapsed;
        return res;
    }

    /// <summary>
    /// The output: one row for every added or removed row and one per changed row. The old file
    /// and the new file are each read a single time, in order. Every changed row of the new file
    /// is looked up in the index of the old file; that file is never parsed as a whole, so
    /// comparing a large file with only a few changes does not materialise it. A failure aborts
    /// the output before it is passed on.
    /// </summary>
    private static void WriteOutput(CsvSource a, CsvSource b, CompareSpec spec,
        RunOptions options, CompareResult res,
        List<(string name, int src, int dst)> common, List<(int src, int dst)> compared,
        List<string> onlyA, LongBitSet addedB, LongBitSet removedA, List<(long dst, long srcRow)> changed)
    {
        string outDir = options.OutputFolder ?? Path.GetDirectoryName(b.Path)!;
        string baseName = OutputFile.SafeName(
            Path.GetFileNameWithoutExtension(a.Path) + "_vs_" + Path.GetFileNameWithoutExtension(b.Path) + "_diff");
        bool xlsx = string.Equals(spec.Format, "xlsx", StringComparison.OrdinalIgnoreCase);
        string target = options.OutputPath ?? Path.Combine(outDir, baseName + (xlsx ? ".xlsx" : ".csv"));

        var inputs = new[] { a.Path, b.Path };
        var writerOptions = WriterOptions.LikeSource(b.Dialect) with { Encoding = OutputEncoding.Utf8Bom };

        IRowSink sink = xlsx
            ? new XlsxFileSink(target, inputs)
            : new CsvFileSink(target, writerOptions, inputs);
        try
        {
            // Output columns: three description columns, then every column of the new file in its
            // own order, then the columns only the old file has, which stay empty for added and
            // changed rows.
            var cols = new List<string> { "_change", "_changed_columns", "_old_values" };
            cols.AddRange(b.Header);
            cols.AddRange(onlyA);
            sink.Begin(cols.ToArray());

            int wB = b.Header.Length;
            var row = new RowBuffer();        // the row that was read
            var o = new RowBuffer();          // what gets written

            // The changed rows of the new file, and which old file row each belongs to.
            changed.Sort((x, y) => x.dst.CompareTo(y.dst));
            var matchOfDst = changed.Count > 0 ? new Dictionary<long, long>(changed.Count) : null;
            if (matchOfDst != null)
                foreach (var (dst, srcRow) in changed)
                    matchOfDst[dst] = srcRow;

            RowIndex? indexA = null;
            RowFetcher? fetchA = null;
            if (changed.Count > 0)
            {
                // The index of the old file is built only when there are changed rows, because
                // only they need old values looked up by row number.
                indexA = a.BuildIndex(null, options.Ct);
                fetchA = new RowFetcher(a, indexA);
            }

            // The total counts a pass over the new file plus a pass over the old file. The Max(1)
            // keeps the progress total from being zero for empty inputs.
            long rowsToWrite = Math.Max(1, res.RowsB + res.RowsA);
            long writeDone = 0;

            // The added and changed rows, from the new file. The old-file row fetcher is disposed
            // with the feed, so a failure here still closes its file.
            using (fetchA)
            using (var feed = new RowFeed(new[] { b }, null, false, OperationLimits.Unlimited, "Writing the differences", null, options.Ct))
            {
                long ord = 0;
                while (feed.Next(row))
                {
                    long rec = ord++;
                    if (++writeDone % 8192 == 0)
                        options.Progress?.Report(new JobProgress("Writing the differences", writeDone, rowsToWrite, writeDone));
                    if (addedB.Get(rec))
                    {
                        Emit(o, "added", "", "", row, wB, onlyA.Count);
                        sink.Write(o);
                        continue;
                    }
                    if (matchOfDst == null || !matchOfDst.TryGetValue(rec, out long oldRec))
                        continue;
                    // An old row the index cannot return is treated as having no fields, so every
                    // compared column then reports an empty old value.
                    var oldRow = fetchA!.GetRow(oldRec) ?? Array.Empty<string>();
                    var names = new List<string>();
                    var diffs = new List<string>();
                    foreach (var (i, j) in compared)
                    {
                        string av = row.GetString(j);
                        // A short old row counts as empty in the columns it lacks.
                        string ov = i < oldRow.Length ? oldRow[i] : "";
                        // Values are compared with the same trim and case rules as the hashes, so
                        // a row that was flagged only on a hash mismatch can end up with an empty
                        // list of changed columns.
                        if (!Same(av, ov, spec))
                        {
                            names.Add(b.Header[j]);
                            diffs.Add(b.Header[j] + ": " + ov);
                        }
                    }
                    Emit(o, "changed", string.Join("; ", names), string.Join("; ", diffs), row, wB, onlyA.Count);
                    sink.Write(o);
                }
            }

            // The removed rows, from the old file, in order.
            if (res.Removed > 0)
            {
                var idx = new int[wB + onlyA.Count];
                // Maps every output column to its position in the old file. New-file columns the
                // old file lacks get -1.
                for (int j = 0; j < wB; j++) idx[j] = ColumnResolver.FindOrMinusOne(a.Header, b.Header[j]);
                for (int k = 0; k < onlyA.Count; k++) idx[wB + k] = ColumnResolver.FindOrMinusOne(a.Header, onlyA[k]);

                using var feed = new RowFeed(new[] { a }, null, false, OperationLimits.Unlimited, "Writing the differences", null, options.Ct);
                long ord = 0;
                while (feed.Next(row))
                {
                    long rec = ord++;
                    if (++writeDone % 8192 == 0)
                        options.Progress?.Report(new JobProgress("Writing the differences", writeDone, rowsToWrite, writeDone));
                    if (!removedA.Get(rec))
                        continue;
                    o.Clear();
                    o.AddField("removed");
                    o.AddField("");
                    o.AddField("");
                    foreach (int j in idx)
                        o.AddField(row.Field(j));
                    sink.Write(o);
                }
            }

            res.Files.AddRange(sink.Commit());
            res.Warnings.AddRange(sink.Warnings);
        }
        catch
        {
            // Abort runs before the exception is rethrown, so a failed run never passes on a
            // partial output file.
            sink.Abort();
            throw;
        }
        finally { sink.Dispose(); }

        // A short text summary next to the result, under a name that is still free, so running the
        // same comparison again keeps both summaries and neither result is lost.
        string summary = Path.Combine(Path.GetDirectoryName(res.Files[0])!,
            Path.GetFileNameWithoutExtension(res.Files[0]) + "_summary.txt");
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("CsvForge comparison");
        sb.AppendLine($"Old file: {a.DisplayName} ({res.RowsA:N0} rows)");
        sb.AppendLine($"New file: {b.DisplayName} ({res.RowsB:N0} rows)");
        sb.AppendLine($"Key: {(spec.Keys.Count > 0 ? string.Join(", ", res.KeyColumns) : "(whole row)")}");
        sb.AppendLine($"Compared columns: {string.Join(", ", res.ComparedColumns)}");
        sb.AppendLine();
        sb.AppendLine($"Added:     {res.Added:N0}");
        sb.AppendLine($"Removed:   {res.Removed:N0}");
        sb.AppendLine($"Changed:   {res.Changed:N0}");
        sb.AppendLine($"Unchanged: {res.Unchanged:N0}");
        foreach (string w in res.Warnings)
            sb.AppendLine().AppendLine("Note: " + w);
        string summaryPath = summary;
        // Numbering starts at 2 and climbs until it finds a name that does not exist yet, so an
        // earlier summary is never overwritten.
        for (int n = 2; File.Exists(summaryPath); n++)
            summaryPath = OutputFile.Unique(summary, n);
        File.WriteAllText(summaryPath, sb.ToString(), new System.Text.UTF8Encoding(true));
        res.Files.Add(summaryPath);
    }

    private static bool Same(string x, string y, CompareSpec s)
    {
        if (s.Trim)
        {
            x = x.Trim(TrimChars);
            y = y.Trim(TrimChars);
        }
        return string.Equals(x, y, s.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    private static readonly char[] TrimChars = { ' ', '\t', '\r', '\n', '\u00A0' };

    private static void Emit(RowBuffer o, string kind, string cols, string olds, RowBuffer src, int width, int padding)
    {
        o.Clear();
        o.AddField(kind);
        o.AddField(cols);
        o.AddField(olds);
        for (int j = 0; j < width; j++)
            o.AddField(src.Field(j));
        for (int j = 0; j < padding; j++)
            o.AddField("");
    }

    /// <summary>
    /// Joins the keys of the old file with those of the new file, one partition at a time. For each
    /// key the table holds the old file's row number plus one, its negation once a row of the new
    /// file matched it, or <see cref="BOnlySeen"/> when only the new file has the key.
    /// </summary>
    private sealed class Joiner
    {
        /// <summary>
        /// long.MaxValue cannot collide with a stored row number plus one, nor with the negation of
        /// one, because both stay below it for any real ordinal.
        /// </summary>
        private const long BOnlySeen = long.MaxValue;

        private readonly CompareResult _res;
        private readonly LongBitSet _addedB;
        private readonly LongBitSet _removedA;
        private readonly List<(long dst, long srcRow)> _changed;
        private readonly long _maxSlots;
        private KeyTable _table = null!;

        public Joiner(CompareResult res, LongBitSet addedB, LongBitSet removedA, List<(long dst, long srcRow)> changed, long maxSlots)
        {
            _res = res;
            _addedB = addedB;
            _removedA = removedA;
            _changed = changed;
            _maxSlots = maxSlots;
        }

        public void StartPartition(long expected)
        {
            _table = new KeyTable(expected, _maxSlots, true);
        }

        public void AddA(ulong lo, ulong hi, ulong rowHash, long ordA)
        {
            ref long value = ref _table.GetOrAdd(lo, hi, out bool isNew, out int slot);
            if (!isNew)
            {
                _res.DuplicateKeysA++;
                return;
            }
            // The old row's ordinal is stored plus one so that a stored value is never 0 and can
            // be negated to mark a match. Ordinal 0, for example, is stored as 1 and becomes -1
            // once matched.
            value = ordA + 1;
            _table.Extra(slot) = rowHash;
        }

        public void ProbeB(ulong lo, ulong hi, ulong rowHash, long ordB)
        {
            ref long value = ref _table.GetOrAdd(lo, hi, out bool isNew, out int slot);
            if (isNew)
            {
                value = BOnlySeen;
                _addedB.Set(ordB);
                _res.Added++;
                return;
            }
            // A negative value means the old row was already matched, and BOnlySeen means the new
            // file already had this key. Either way, only the first new-file row with a key
            // counts.
            if (value < 0 || value == BOnlySeen)
            {
                _res.DuplicateKeysB++;
                return;
            }
            long ordA = value - 1;
            // Negating the value marks the old row as matched, so FinishPartition will not report
            // it as removed.
            value = -value;
            if (_table.Extra(slot) != rowHash)
            {
                _changed.Add((ordB, ordA));
                _res.Changed++;
            }
        }

        public void FinishPartition()
        {
            for (int i = 0; i < _table.Capacity; i++)
            {
                long value = _table.ValueAt(i);
                // Only values that are positive and not BOnlySeen are old rows no new row matched.
                if (value > 0 && value != BOnlySeen)
                {
                    _removedA.Set(value - 1);
                    _res.Removed++;
                }
            }
        }
    }
}
