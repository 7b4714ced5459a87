using System;
using System.Collections.Generic;

namespace CsvForge.Engine.Recipes;

/// <summary>
/// RowsRead, RowsWritten, RowsFilteredOut and DuplicatesRemoved are the counts reported after a
/// run.
/// </summary>
public sealed class RunResult
{
    public long RowsRead { get; set; }
    public long RowsWritten { get; set; }
    /// <summary>Rows the filter removed.</summary>
    public long RowsFilteredOut { get; set; }
    public long DuplicatesRemoved { get; set; }
    public long RaggedRows { get; set; }
    public long BlankRows { get; set; }
    /// <summary>Things worth telling the user about, surfaced rather than silent.</summary>
    public List<string> Warnings { get; } = new();
    public TimeSpan Elapsed { get; set; }
    public List<string> Files { get; } = new();
    /// <summary>Did this run fall back to disk partitions because the keys wouldn't have fit in memory?</summary>
    public bool UsedDiskPartitions { get; set; }
    public int SortRuns { get; set; }
    /// <summary>Rows a validate step turned away.</summary>
    public long RowsRejected { get; set; }
    /// <summary>The header the output file carries, in order.</summary>
    public string[] OutputHeader { get; set; } = System.Array.Empty<string>();

    /// <summary>
    /// Zero filtered and zero duplicate counts are left out. For example, "12,000 rows read, 11,500
    /// written, 500 filtered out in 1.3 s." The N0/N1 formats follow the current culture.
    /// </summary>
    public string Summary()
    {
        var b = new System.Text.StringBuilder();
        b.Append($"{RowsRead:N0} rows read, {RowsWritten:N0} written");
        // Rejected, ragged and blank rows, and warnings, are not part of the summary line.
        if (RowsFilteredOut > 0) b.Append($", {RowsFilteredOut:N0} filtered out");
        if (DuplicatesRemoved > 0) b.Append($", {DuplicatesRemoved:N0} duplicates removed");
        b.Append($" in {Elapsed.TotalSeconds:N1} s.");
        return b.ToString();
    }
}
