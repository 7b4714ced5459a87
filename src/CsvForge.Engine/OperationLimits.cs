namespace CsvForge.Engine;

using System;

/// <summary>Edition limits. Null is no limit.</summary>
public sealed record OperationLimits(long? MaxInputRows)
{
    /// <summary>
    /// The cast selects the long? constructor parameter, so a null limit means no row limit at all.
    /// </summary>
    public static OperationLimits Unlimited { get; } = new((long?)null);
}

/// <summary>Raised when a limit stops a run before anything is written.</summary>
public sealed class EditionLimitException : Exception
{
    public long MaxRows { get; } // the input-row limit that stopped the run

    public EditionLimitException(long maxRows, string file)
        : base($"This edition handles up to {maxRows:N0} rows per operation, and \"{file}\" has more. Nothing was written.")
        => MaxRows = maxRows;
}
