using System;
using System.Threading;
using CsvForge.Engine.Csv;

namespace CsvForge.Engine.Recipes;

public sealed class RunOptions
{
    public OperationLimits Limits { get; init; } = OperationLimits.Unlimited;
    /// <summary>
    /// The default memory budget is about 1.5 GB.
    /// </summary>
    public long MemoryBudgetBytes { get; init; } = 1_500_000_000L;
    public IProgress<JobProgress>? Progress { get; init; }
    /// <summary>
    /// The default is CancellationToken.None.
    /// </summary>
    public CancellationToken Ct { get; init; }

    /// <summary>
    /// Where outputs land; it wins over the recipe's folder. Null = the recipe's folder, else the first input's folder.
    /// </summary>
    public string? OutputFolder { get; init; }

    /// <summary>
    /// Where the disk working files go (dedupe partitions, sort runs). Null = the system temp directory.
    /// </summary>
    public string? TempFolder { get; init; }
    /// <summary>Test hook: use the disk-partition dedupe path even on small files.</summary>
    public bool ForceExternalDedupe { get; init; }
    /// <summary>Test hook: cap in-memory sort-run bytes so the external k-way merge path runs on small files.</summary>
    public long? SortChunkBytes { get; init; }
    /// <summary>
    /// Test hook: <c>true</c> = read and write on threads of their own, <c>false</c> = force the inline
    /// sequential path. Leave null for production.
    /// </summary>
    public bool? Threaded { get; init; }
    /// <summary>
    /// An exact output file: it wins over the folders and the recipe's name, and its extension sets the format.
    /// </summary>
    public string? OutputPath { get; init; }
}
