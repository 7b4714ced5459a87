using System;
using CsvForge.Engine.Csv;

namespace CsvForge.Engine.Recipes;

/// <summary>Puts the columns of a row into a new order, keeping only those in the map.</summary>
internal sealed class RemapStep : IRowStep
{
    private readonly int[] _map;
    private int[]? _scratchStarts, _scratchLengths;
    public RemapStep(int[] map) => _map = map;
    /// <summary>
    /// The two arrays are scratch space reused from one row to the next. They are held per step and
    /// not shared.
    /// </summary>
    public bool Apply(RowBuffer row) { row.Remap(_map, ref _scratchStarts, ref _scratchLengths); return true; }
}

/// <summary>Keeps only the rows that match the compiled "filter" test.</summary>
internal sealed class FilterStep : IRowStep
{
    private readonly Predicate _predicate;
    public FilterStep(Predicate predicate) => _predicate = predicate;
    public bool Apply(RowBuffer row) => _predicate.Matches(row);
}
