namespace CsvForge.Engine;

using System;

/// <summary>Raised when a result needs more memory than the budget allows.</summary>
public sealed class MemoryBudgetException : Exception
{
    public MemoryBudgetException(string message) : base(message) { }
}
