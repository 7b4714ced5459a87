namespace CsvForge.Engine;


/// <summary>A small open-addressing hash table: a 16-byte key (two ulongs from the
/// 128-bit hash) maps to one long slot. Open addressing in flat arrays keeps the
/// hot path fast. Keys here are already hashes: no further hashing,
/// no comparisons beyond two ulong equalities.</summary>
public sealed class KeyTable
{
    private ulong[] _lo, _hi, _extra;
    private long[] _val;  // value+1; 0 means empty slot
    private int _mask;

    private readonly long _maxSlots;

    public int Count { get; private set; }

    /// <summary>maxSlots bounds growth: passing a budget-derived cap makes Grow throw
    /// MemoryBudgetException before a doubling would need more memory than the budget.</summary>
    public KeyTable(long expected, long maxSlots = 1L << 30, bool withExtra = false)
    {
        _maxSlots = maxSlots;
        int slots = 1 << 10;                       // doubled until the expected count fits, up to maxSlots
        while (slots < expected * 5 / 3 + 16 && slots < maxSlots) slots <<= 1;
        // The slot count is always a power of two, so masking with slots-1 replaces a modulo. For
        // example, 1000 expected keys needs 1000*5/3+16 = 1682, which gives 2048 slots.
        _lo = new ulong[slots]; _hi = new ulong[slots]; _val = new long[slots];
        if (withExtra) _extra = new ulong[slots];
        _mask = slots - 1;
    }

    /// <summary>How many slots a memory budget allows. The 24 bytes per slot: two key
    /// ulongs and one value.</summary>
    public static long MaxSlotsForBudget(long budgetBytes, int slotBytes = 24)
    {
        // Largest power of two within budgetBytes at slotBytes per slot, capped at 2^30.
        long slots = 1024;
        while (slots * 2 * slotBytes <= budgetBytes && slots < (1L << 30)) slots <<= 1;
        // With a 1 MiB budget, 32768*2*24 = 1,572,864 is over the budget, so 32768 slots (786,432
        // bytes) are returned. A budget below 1024 slots still gets 1024.
        return slots;
    }

    /// <summary>How many distinct keys fit the budget: the load factor is 0.6,
    /// so a distinct key needs about 1/0.6 slots.</summary>
    public static long MaxKeysForBudget(long budgetBytes, int slotBytes = 24)
        => MaxSlotsForBudget(budgetBytes, slotBytes) * 6 / 10;

    /// <summary>Returns a ref to the slot value; whether the key was added from out.</summary>
    public ref long GetOrAdd(ulong lo, ulong hi, out bool added)
        => ref GetOrAdd(lo, hi, out added, out _);

    /// <summary>Same, and reports the probe position so a companion table (the duplicate
    /// count) can index its own arrays without hashing the key twice. Valid only while
    /// no new key has been added since.</summary>
    public ref long GetOrAdd(ulong lo, ulong hi, out bool added, out int slot)
    {
        // Growth happens before probing, so the ref and slot returned by this call point into the
        // current arrays. With 1024 slots, adding the 615th key triggers growth (6150 > 6144).
        if ((Count + 1) * 10L > _val.Length * 6L) Grow();  // keep load at or below 60%
        // The golden-ratio multiplier spreads hi before the xor. Grow must use this same formula,
        // or lookups would miss keys it has moved.
        int i = (int)((lo ^ (hi * 0x9E3779B97F4A7C15UL)) & (uint)_mask);
        while (true)
        {
            // Nothing is ever removed, so an empty slot ends a probe chain: the key is absent. At
            // 60% load or less, a free slot always exists.
            if (_val[i] == 0)
            {
                _lo[i] = lo; _hi[i] = hi; Count++; added = true;
                slot = i;
                return ref _val[i];
            }
            if (_lo[i] == lo && _hi[i] == hi) { added = false; slot = i; return ref _val[i]; }
            i = (i + 1) & _mask;  // linear probing: the slot under the key, else the next one
        }
    }

    private void Grow()
    {
        long newSlots = _val.Length * 2L;
        // The check comes before any allocation, so the table is left intact with all its entries
        // when the exception is thrown.
        if (newSlots > _maxSlots)
            throw new MemoryBudgetException("Too many different keys for the memory budget.");
        var lo = new ulong[newSlots]; var hi = new ulong[newSlots]; var val = new long[newSlots];
        var extra = _extra == null ? null : new ulong[newSlots];
        int mask = (int)(newSlots - 1);
        // Every key is distinct, so reinsertion only looks for an empty slot. The extra value
        // moves together with its key.
        for (int k = 0; k < _val.Length; k++)
            if (_val[k] != 0)
            {
                int i = (int)((_lo[k] ^ (_hi[k] * 0x9E3779B97F4A7C15UL)) & (uint)mask);
                while (val[i] != 0) i = (i + 1) & mask;
                lo[i] = _lo[k]; hi[i] = _hi[k]; val[i] = _val[k];
                if (extra != null) extra[i] = _extra![k];
            }
        _lo = lo; _hi = hi; _val = val; _extra = extra; _mask = mask;
    }

    /// <summary>The companion array slot for the given probe position: zero for a fresh
    /// key.</summary>
    public ref ulong Extra(int slot) => ref _extra![slot];

    public int Capacity => _val.Length;

    public ref long ValueAt(int slot) => ref _val[slot];
}
