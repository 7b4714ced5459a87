/*
 * Holds the options for a keyed comparison of two inputs A and B, and the counts, column lists,
 * output files, warnings and timing that the comparison reports. The compare code fills a
 * CompareResult, and Summary turns it into one line of text.
 */
using System;
using System.Collections.Generic;
using CsvForge.Engine.Csv;

namespace CsvForge.Engine.Ops;

public sealed class CompareSpec
{
    public List<string> Keys { get; set; } = new();
    public bool Trim { get; set; } = true;
    public bool IgnoreCase { get; set; }
    public List<string>? Columns { get; set; }
    public string Format { get; set; } = "csv";
    public OpenOptions Open { get; set; } = OpenOptions.Auto;
}

public sealed class CompareResult
{
    public long RowsA { get; set; }
    public long RowsB { get; set; }
    public long Added { get; set; }
    public long Removed { get; set; }
    public long Changed { get; set; }
    public long Unchanged { get; set; }
    public long DuplicateKeysA { get; set; }
    public long DuplicateKeysB { get; set; }
    public string[] KeyColumns { get; set; } = Array.Empty<string>();
    public string[] ComparedColumns { get; set; } = Array.Empty<string>();
    public bool UsedDiskPartitions { get; set; }
    public List<string> Files { get; } = new();
    public List<string> Warnings { get; } = new();
    public TimeSpan Elapsed { get; set; }

    /// <summary>
    /// Counts use N0 and seconds use N1 in the current culture, so Added 1234 and Elapsed 2.35 s
    /// give text like "1,234 added … in 2.4 s." under an English culture.
    /// </summary>
    public string Summary() =>
        $"{Added:N0} added, {Removed:N0} removed, {Changed:N0} changed, {Unchanged:N0} unchanged " +
        $"({RowsA:N0} rows in A, {RowsB:N0} in B) in {Elapsed.TotalSeconds:N1} s.";
}
