using CsvForge.Engine.Recipes;

namespace CsvForge.Engine.Ops;

/// <summary>
/// Remembers keys that have been seen and marks the rows that repeat them. One open table holds,
/// for each distinct key, the ordinal plus one of the row that is kept. In "keep first" mode every
/// later row with the same key is marked as a duplicate. In "keep last" mode the row kept so far
/// is marked instead and the later row takes its place, so after the whole file has been read
/// only the last occurrence of each key is left unmarked.
/// </summary>
public sealed class DupFinder
{
    private readonly KeyTable _table;
    private readonly bool _keepLast;

    public LongBitSet Duplicates { get; }

    public DupFinder(long expected, bool keepLast, LongBitSet duplicates, long maxSlots)
    {
        _table = new KeyTable(expected, maxSlots, false);
        _keepLast = keepLast;
        Duplicates = duplicates;
    }

    public void Add(ulong lo, ulong hi, long ordinal)
    {
        ref long id = ref _table.GetOrAdd(lo, hi, out bool isNew);
        // The ordinal is stored plus one so the kept row's ordinal can be recovered as id - 1,
        // with ordinal 0 stored as 1.
        if (isNew) { id = ordinal + 1; return; }
        if (_keepLast)
        {
            // In keep-last mode, the row kept so far is marked as a duplicate and the current row
            // becomes the one kept.
            Duplicates.Set(id - 1);
            id = ordinal + 1;
        }
        else
        {
            Duplicates.Set(ordinal);
        }
    }
}
