/*
 * Stores a row's fields as (start, length) slices into one growable byte array, so parsing,
 * editing and copying a row move offsets rather than strings. A reader fills it by pairing
 * BeginField and EndField around Append, AppendByte or Reserve/Advance calls. The public Set, Add,
 * Insert and Remap methods rewrite the field list by appending bytes at the end of Data and
 * repointing slices, so replaced bytes stay in the array until the next Clear.
 */
using System;
using System.Text;

namespace CsvForge.Engine.Csv;

/// <summary>
/// Holds one parsed row. All field bytes are packed into <see cref="Data"/>; the row is
/// described by <see cref="Starts"/>/<see cref="Lengths"/>. The arrays are reused across rows
/// and only grow, so a full-CSV scan allocates nothing per field.
/// </summary>
public sealed class RowBuffer
{
    /// <summary>
    /// Upper bound on Data's length; EnsureData throws rather than grow past it.
    /// </summary>
    private const long MaxDataLength = int.MaxValue - 64;

    public byte[] Data = new byte[8192];
    public int[] Starts = new int[32];
    public int[] Lengths = new int[32];
    public int DataLength;
    public int Count;
    public long RowNumber;

    /// <summary>
    /// Resets only the counts; every array keeps its size for the next row.
    /// </summary>
    public void Clear()
    {
        Count = 0;
        DataLength = 0;
    }

    /// <summary>
    /// Exchanges every array and counter with other without copying bytes, so each buffer now
    /// describes the other's row.
    /// </summary>
    public void SwapWith(RowBuffer other)
    {
        (Data, other.Data) = (other.Data, Data);
        (DataLength, other.DataLength) = (other.DataLength, DataLength);
        (Starts, other.Starts) = (other.Starts, Starts);
        (Lengths, other.Lengths) = (other.Lengths, Lengths);
        (Count, other.Count) = (other.Count, Count);
        (RowNumber, other.RowNumber) = (other.RowNumber, RowNumber);
    }

    public ReadOnlySpan<byte> Field(int index)
    {
        // The uint cast also rejects negative indexes, so any index outside 0..Count-1 yields an
        // empty span instead of throwing.
        if ((uint)index >= (uint)Count)
            return default;
        return new ReadOnlySpan<byte>(Data, Starts[index], Lengths[index]);
    }

    public string GetString(int index) => Encoding.UTF8.GetString(Field(index));

    public string[] ToStrings()
    {
        var result = new string[Count];
        for (int i = 0; i < Count; i++)
            result[i] = GetString(i);
        return result;
    }

    /// <summary>
    /// Opens field number Count at the current end of Data; Count only rises in EndField, so bytes
    /// appended in between belong to this field.
    /// </summary>
    internal void BeginField()
    {
        if (Count == Starts.Length)
            GrowFields();
        Starts[Count] = DataLength;
    }

    internal void EndField()
    {
        Lengths[Count] = DataLength - Starts[Count];
        Count++;
    }

    internal int OpenFieldLength => DataLength - Starts[Count];

    internal void Append(ReadOnlySpan<byte> bytes)
    {
        EnsureData(bytes.Length);
        bytes.CopyTo(Data.AsSpan(DataLength));
        DataLength += bytes.Length;
    }

    internal void AppendByte(byte b)
    {
        EnsureData(1);
        Data[DataLength++] = b;
    }

    /// <summary>
    /// Returns writable space past DataLength without committing it; the caller fills it, then
    /// calls Advance with the bytes actually used.
    /// </summary>
    internal Span<byte> Reserve(int length)
    {
        EnsureData(length);
        return Data.AsSpan(DataLength, length);
    }

    internal void Advance(int length) => DataLength += length;

    /// <summary>
    /// Grows by doubling, or to the exact need if doubling falls short, capped at MaxDataLength.
    /// Example: Length 8192, DataLength 8000, extra 500 gives needed 8500, so size becomes 16384.
    /// </summary>
    private void EnsureData(int extra)
    {
        long needed = (long)DataLength + extra;
        if (needed <= Data.Length)
            return;
        if (needed > MaxDataLength)
            throw new CsvFormatException("A row is larger than 2 GB.");
        long size = Data.Length * 2L;
        if (size < needed)
            size = needed;
        if (size > MaxDataLength)
            size = MaxDataLength;
        Array.Resize(ref Data, (int)size);
    }

    private void GrowFields()
    {
        int size = Starts.Length * 2;
        Array.Resize(ref Starts, size);
        Array.Resize(ref Lengths, size);
    }

    /// <summary>
    /// Pads with empty fields up to index, then appends value and repoints that slot; the field's
    /// previous bytes stay in Data unreferenced.
    /// </summary>
    public void SetField(int index, ReadOnlySpan<byte> value)
    {
        while (Count <= index)
        {
            BeginField();
            EndField();
        }
        int start = DataLength;
        Append(value);
        Starts[index] = start;
        Lengths[index] = value.Length;
    }

    public void SetField(int index, string value) => SetField(index, Encoding.UTF8.GetBytes(value));

    public void AddField(ReadOnlySpan<byte> value)
    {
        BeginField();
        int start = DataLength;
        Append(value);
        Starts[Count] = start;
        Lengths[Count] = value.Length;
        Count++;
    }

    public void AddField(string value) => AddField(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Points a new field at bytes already in Data without copying; start and length are not
    /// checked.
    /// </summary>
    public void AddFieldRef(int start, int length)
    {
        BeginField();
        Starts[Count] = start;
        Lengths[Count] = length;
        Count++;
    }

    /// <summary>
    /// Appends value as the last field, then shifts later slices right and moves the new one into
    /// index. Example: [a,b,c] with index 1 becomes [a,x,b,c].
    /// </summary>
    public void InsertField(int index, ReadOnlySpan<byte> value)
    {
        AddField(value);
        int start = Starts[Count - 1];
        int length = Lengths[Count - 1];
        for (int i = Count - 1; i > index; i--)
        {
            Starts[i] = Starts[i - 1];
            Lengths[i] = Lengths[i - 1];
        }
        Starts[index] = start;
        Lengths[index] = length;
    }

    /// <summary>
    /// Output field i becomes source field map[i], and sources outside 0..Count-1 become empty. The
    /// new slices go to scratch first because map may reorder or repeat sources that the loop would
    /// otherwise overwrite; scratch is passed by ref so it can be reused. Example: [a,b,c] with map
    /// [2,-1,0] gives [c,"",a]. Data is untouched.
    /// </summary>
    public void Remap(int[] map, ref int[] scratchStarts, ref int[] scratchLengths)
    {
        if (scratchStarts == null || scratchStarts.Length < map.Length)
        {
            scratchStarts = new int[map.Length];
            scratchLengths = new int[map.Length];
        }
        for (int i = 0; i < map.Length; i++)
        {
            int source = map[i];
            if (source >= 0 && source < Count)
            {
                scratchStarts[i] = Starts[source];
                scratchLengths[i] = Lengths[source];
            }
            else
            {
                scratchStarts[i] = 0;
                scratchLengths[i] = 0;
            }
        }
        if (Starts.Length < map.Length)
        {
            Starts = new int[map.Length];
            Lengths = new int[map.Length];
        }
        Array.Copy(scratchStarts, Starts, map.Length);
        Array.Copy(scratchLengths, Lengths, map.Length);
        Count = map.Length;
    }

    /// <summary>
    /// Copies bytes, slices and RowNumber into this buffer's own arrays, reallocating Data only
    /// when it is too small, so the two buffers share no storage afterwards.
    /// </summary>
    public void CopyFrom(RowBuffer other)
    {
        Clear();
        if (Data.Length < other.DataLength)
            Data = new byte[Math.Max(other.DataLength, Data.Length)];
        Buffer.BlockCopy(other.Data, 0, Data, 0, other.DataLength);
        DataLength = other.DataLength;
        while (Starts.Length < other.Count)
            GrowFields();
        Array.Copy(other.Starts, Starts, other.Count);
        Array.Copy(other.Lengths, Lengths, other.Count);
        Count = other.Count;
        RowNumber = other.RowNumber;
    }
}
