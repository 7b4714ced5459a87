/*
 * Serves rows by ordinal by reading whole Step-row blocks from the checkpoints in RowIndex and
 * keeping up to maxBlocks of them. GetRow maps an ordinal to a block and a row within it, and
 * GetBlock returns the cached block or loads it through a single RowReader that is opened on the
 * first miss and reseeked for each load. Field bytes are packed into each block, and strings are
 * decoded only when a row is first requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CsvForge.Engine.Csv;

/// <summary>
/// Fetches individual rows at random by ordinal: one cached <see cref="RowReader"/> plus a
/// readthrough LRU of blocks, each holding a block's fields as plain (start,length) slices in
/// one packed byte array. Recently used blocks are re-served from memory, and a row's strings
/// are decoded once and kept.
/// </summary>
public sealed class RowFetcher : IDisposable
{
    private readonly CsvSource _source;
    private readonly RowIndex _index;
    private readonly int _maxBlocks;
    private RowReader _reader;
    private readonly Dictionary<long, Block> _cache = new();
    private readonly LinkedList<long> _lru = new();
    private readonly RowBuffer _buf = new();

    public RowFetcher(CsvSource source, RowIndex index, int maxBlocks = 8)
    {
        _source = source;
        _index = index;
        _maxBlocks = maxBlocks;
    }

    /// <summary>
    /// Example: ordinal 2500 is row 452 of block 2. Returns null when the block has no checkpoint
    /// yet or holds fewer rows, which also ends GetRows.
    /// </summary>
    public string[] GetRow(long ordinal)
    {
        long blockNumber = ordinal / RowIndex.Step;
        Block block = GetBlock(blockNumber);
        int inBlock = (int)(ordinal - blockNumber * RowIndex.Step);
        if (block == null || inBlock >= block.Rows)
            return null;

        // Decoded strings are cached per row, so repeat calls return the same array.
        string[] text = block.Text[inBlock];
        if (text != null)
            return text;

        // RowFirstField has one entry more than Rows, so the next entry bounds this row's fields;
        // rows of 3 and 2 fields give [0,3,5].
        int first = block.RowFirstField[inBlock];
        int end = block.RowFirstField[inBlock + 1];
        text = new string[end - first];
        for (int f = first; f < end; f++)
            text[f - first] = Encoding.UTF8.GetString(block.Data, block.Starts[f], block.Lengths[f]);
        block.Text[inBlock] = text;
        return text;
    }

    public List<string[]> GetRows(long first, int count)
    {
        var rows = new List<string[]>(count);
        long ordinal = first;
        while (rows.Count < count)
        {
            string[] row = GetRow(ordinal);
            if (row == null)
                break;
            rows.Add(row);
            ordinal++;
        }
        return rows;
    }

    private Block GetBlock(long blockNumber)
    {
        // A hit moves the block number to the front of the LRU list; eviction takes from the back.
        if (_cache.TryGetValue(blockNumber, out Block cached))
        {
            if (_lru.First?.Value != blockNumber)
            {
                _lru.Remove(blockNumber);
                _lru.AddFirst(blockNumber);
            }
            return cached;
        }

        if (!_index.TryGetCheckpoint(blockNumber * RowIndex.Step, out long offset, out _))
            return null;

        _reader ??= _source.OpenReaderAt(offset);
        _reader.Seek(offset);

        var data = new MemoryStream(64 * 1024);
        var rowFirstField = new List<int>(RowIndex.Step + 1);
        var starts = new List<int>(8192);
        var lengths = new List<int>(8192);
        // Reads at most Step rows; a checkpoint published at the very end of the data gives an
        // empty block, for which GetRow returns null.
        while (rowFirstField.Count < RowIndex.Step && _reader.ReadRow(_buf))
        {
            rowFirstField.Add(starts.Count);
            // _buf's slices are relative to its own Data, so each is shifted by where this row's
            // bytes land in the packed stream.
            int baseOffset = (int)data.Length;
            data.Write(_buf.Data, 0, _buf.DataLength);
            for (int i = 0; i < _buf.Count; i++)
            {
                starts.Add(baseOffset + _buf.Starts[i]);
                lengths.Add(_buf.Lengths[i]);
            }
        }
        rowFirstField.Add(starts.Count);

        var block = new Block
        {
            Data = data.ToArray(),
            RowFirstField = rowFirstField.ToArray(),
            Starts = starts.ToArray(),
            Lengths = lengths.ToArray(),
        };
        block.Text = new string[block.Rows][];

        _cache[blockNumber] = block;
        _lru.AddFirst(blockNumber);
        // Evicts least recently used blocks down to maxBlocks; with maxBlocks 0 the new block is
        // still returned but not kept.
        while (_lru.Count > _maxBlocks)
        {
            _cache.Remove(_lru.Last.Value);
            _lru.RemoveLast();
        }
        return block;
    }

    public void Dispose() => _reader?.Dispose();

    /// <summary>
    /// One block's rows; all slices index Data, and Text fills in per row as rows are decoded.
    /// </summary>
    private sealed class Block
    {
        public int Rows => RowFirstField.Length - 1;
        public byte[] Data = Array.Empty<byte>();
        public int[] RowFirstField = Array.Empty<int>();
        public int[] Starts = Array.Empty<int>();
        public int[] Lengths = Array.Empty<int>();
        public string[][] Text = Array.Empty<string[]>();
    }
}
