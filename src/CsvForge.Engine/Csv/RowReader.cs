/*
 * Parses delimited text from a seekable stream, either into a RowBuffer or, with a null row, only
 * counting fields, and tracks the absolute stream offset of the next unread byte. Bytes pass
 * through one reused buffer: Fill moves the unread tail to the front and reads more, and both
 * parsing paths use vectorized searches to find the few bytes that can change state. ReadRow with
 * a buffer runs a three-state machine (field start, unquoted, quoted) and copies field bytes,
 * transcoding Windows-1252 to UTF-8 when the dialect says so. SkipRow tracks only quoting and
 * counts delimiters. Both count blank lines and skip them.
 */
using System;
using System.Buffers;
using System.IO;

namespace CsvForge.Engine.Csv;

/// <summary>
/// Streaming RFC-4180 reader over a seekable stream, implemented as a hand-made state
/// machine over a single reused byte buffer. Chunks are split with IndexOfAny over a
/// <see cref="SearchValues{T}"/>, so runs of plain field bytes are skipped in vectorized steps.
/// </summary>
public sealed class RowReader : IDisposable
{
    private const int StateStart = 0;
    private const int StateUnquoted = 1;
    private const int StateQuoted = 2;

    private readonly Stream _stream;
    private readonly bool _ownsStream;
    private readonly byte[] _buf;
    private int _pos;
    private int _len;
    /// <summary>
    /// Stream offset of _buf[0]; adding _pos gives Position.
    /// </summary>
    private long _bufOffset;
    private bool _eof;
    private readonly byte _delim;
    private readonly byte _quote;
    private readonly bool _windows1252;
    private readonly bool _loneCr;
    /// <summary>
    /// Byte limit for a quoted field, checked only while inside quotes.
    /// </summary>
    private readonly int _maxField;
    /// <summary>
    /// _stops ends an unquoted run in ReadRow; _skipStops serves SkipRow, which counts delimiters
    /// inside each run rather than stopping at them.
    /// </summary>
    private readonly SearchValues<byte> _stops;
    private readonly SearchValues<byte> _skipStops;

    public long RowsRead { get; private set; }
    public long BlankRows { get; private set; }
    public long UnterminatedQuotes { get; private set; }
    public int LastFieldCount { get; private set; }
    public long Position => _bufOffset + _pos;

    public const int DefaultFieldLimit = 64 * 1024 * 1024;

    public RowReader(Stream stream, CsvDialect dialect, long startOffset = 0, bool ownsStream = true, int bufferSize = 4 * 1024 * 1024)
    {
        _stream = stream;
        _ownsStream = ownsStream;
        // At least four bytes, so Fill, which is only called when fewer than two bytes are unread,
        // always has free space after compacting.
        _buf = new byte[Math.Max(4, bufferSize)];
        _delim = dialect.Delimiter;
        _quote = dialect.Quote;
        // A delimiter equal to the quote or to a line-ending byte would make the states ambiguous,
        // so such dialects are rejected.
        if (_delim == _quote || _delim == (byte)'\n' || _delim == (byte)'\r')
            throw new ArgumentException("The delimiter must differ from the quote and the line ending.");
        _windows1252 = dialect.Encoding == SourceEncoding.Windows1252;
        _loneCr = dialect.LoneCrIsNewline;
        _maxField = dialect.MaxFieldBytes;
        _stops = SearchValues.Create([_delim, (byte)'\n', (byte)'\r']);
        _skipStops = SearchValues.Create([_quote, (byte)'\n', (byte)'\r']);
        Seek(startOffset);
    }

    /// <summary>
    /// Drops all buffered bytes; parsing only lines up if offset is the start of a row.
    /// </summary>
    public void Seek(long offset)
    {
        _stream.Seek(offset, SeekOrigin.Begin);
        _pos = _len = 0;
        _bufOffset = offset;
        _eof = false;
    }

    /// <summary>
    /// Skips n LF-terminated lines by raw search, ignoring quotes, so a quoted field holding a
    /// newline counts as two lines; stops early at end of data.
    /// </summary>
    public void SkipLines(int n)
    {
        while (n > 0)
        {
            if (_pos >= _len && !Fill())
                return;
            int lf = _buf.AsSpan(_pos, _len - _pos).IndexOf((byte)'\n');
            if (lf < 0)
            {
                _pos = _len;
            }
            else
            {
                _pos += lf + 1;
                n--;
            }
        }
    }

    /// <summary>
    /// Compacting adds the consumed count to _bufOffset, so Position does not change. Returns
    /// whether any unread byte remains; once a read returns nothing, end of data holds until Seek.
    /// </summary>
    private bool Fill()
    {
        if (_eof)
            return _pos < _len;
        if (_pos > 0)
        {
            if (_len > _pos)
                Buffer.BlockCopy(_buf, _pos, _buf, 0, _len - _pos);
            _bufOffset += _pos;
            _len -= _pos;
            _pos = 0;
        }
        int read = _stream.Read(_buf, _len, _buf.Length - _len);
        if (read <= 0)
        {
            _eof = true;
            return _pos < _len;
        }
        _len += read;
        return true;
    }

    public bool ReadRow() => ReadRow(null);

    /// <summary>Reads the next non-blank row into <paramref name="row"/>; with a null row the
    /// row is only counted.</summary>
    public bool ReadRow(RowBuffer? row)
    {
        if (row == null)
            return SkipRow();

        // Each pass of this loop parses one line; a line with no content, such as an empty line or
        // a bare CRLF, is counted in BlankRows and the loop moves on to the next line.
        while (true)
        {
            row.Clear();
            int state = StateStart;
            bool sawContent = false;
            int fields = 0;
            long fieldLen = 0;
            bool endOfLine = false;

            while (!endOfLine)
            {
                // End of data in mid-row: an open quote is counted as unterminated, and after a
                // trailing delimiter (state Start) an empty final field is opened so the row still
                // ends with it.
                if (_pos >= _len && !Fill())
                {
                    if (!sawContent)
                        return false;
                    if (state == StateQuoted)
                        UnterminatedQuotes++;
                    if (state == StateStart)
                        row.BeginField();
                    row.EndField();
                    CompleteRow(row, fields + 1);
                    return true;
                }

                switch (state)
                {
                    // A field is quoted only if its first byte is the quote; the opening quote
                    // counts as content, so a line holding just "" is a one-field row, not a blank
                    // one.
                    case StateStart:
                        row.BeginField();
                        fieldLen = 0;
                        if (_buf[_pos] == _quote)
                        {
                            _pos++;
                            sawContent = true;
                            state = StateQuoted;
                        }
                        else
                        {
                            state = StateUnquoted;
                        }
                        break;

                    // Copies bytes up to the next delimiter or line-end byte; quotes here are
                    // plain data, including any that follow a closing quote.
                    case StateUnquoted:
                    {
                        ReadOnlySpan<byte> rest = _buf.AsSpan(_pos, _len - _pos);
                        int stop = rest.IndexOfAny(_stops);
                        if (stop < 0)
                        {
                            Put(row, rest, ref fieldLen);
                            _pos = _len;
                            sawContent = true;
                            break;
                        }
                        if (stop > 0)
                        {
                            Put(row, rest[..stop], ref fieldLen);
                            sawContent = true;
                        }
                        _pos += stop;
                        byte b = _buf[_pos];
                        // A delimiter also marks the line as non-blank, so a line holding only a
                        // delimiter gives two empty fields.
                        if (b == _delim)
                        {
                            row.EndField();
                            fields++;
                            _pos++;
                            sawContent = true;
                            state = StateStart;
                        }
                        else if (b == (byte)'\n')
                        {
                            _pos++;
                            endOfLine = true;
                        }
                        else
                        {
                            // A CR as the last buffered byte needs one more byte to tell CRLF from
                            // a lone CR; Fill may move the bytes, which is why _pos is read again
                            // afterwards.
                            if (_len - _pos < 2 && !_eof)
                                Fill();
                            if (_pos + 1 < _len && _buf[_pos + 1] == (byte)'\n')
                            {
                                _pos += 2;
                                endOfLine = true;
                            }
                            else if (_loneCr)
                            {
                                _pos++;
                                endOfLine = true;
                            }
                            else
                            {
                                // A lone CR that is not a newline in this dialect stays in the
                                // field as data.
                                row.AppendByte((byte)'\r');
                                fieldLen++;
                                _pos++;
                                sawContent = true;
                            }
                        }
                        break;
                    }

                    // Quoted state: copies up to the next quote; a doubled quote adds one literal
                    // quote and stays quoted, and anything else ends the quoted part and carries
                    // on as unquoted. Example: "a""b",c gives the fields a"b and c.
                    default:
                    {
                        ReadOnlySpan<byte> rest = _buf.AsSpan(_pos, _len - _pos);
                        int q = rest.IndexOf(_quote);
                        if (q < 0)
                        {
                            Put(row, rest, ref fieldLen);
                            _pos = _len;
                            // Without a closing quote, this state would take in everything to end
                            // of data, so the length limit is enforced here.
                            if (fieldLen > _maxField)
                                throw TooLong();
                            break;
                        }
                        if (q > 0)
                            Put(row, rest[..q], ref fieldLen);
                        _pos += q + 1;
                        if (fieldLen > _maxField)
                            throw TooLong();
                        // A quote as the last byte of the data closes the field.
                        if (_pos >= _len && !Fill())
                        {
                            state = StateUnquoted;
                        }
                        else if (_buf[_pos] == _quote)
                        {
                            row.AppendByte(_quote);
                            fieldLen++;
                            _pos++;
                        }
                        else
                        {
                            state = StateUnquoted;
                        }
                        break;
                    }
                }
            }

            if (sawContent)
            {
                row.EndField();
                CompleteRow(row, fields + 1);
                return true;
            }
            BlankRows++;
        }
    }

    /// <summary>
    /// RowNumber is the one-based count of rows returned by this reader, blank lines excluded, not
    /// a line number.
    /// </summary>
    private void CompleteRow(RowBuffer row, int fields)
    {
        LastFieldCount = fields;
        RowsRead++;
        row.RowNumber = RowsRead;
    }

    /// <summary>
    /// Counting-only form of ReadRow: a quote opens a quoted section only at a field start, as in
    /// ReadRow, and delimiters are counted within each plain run. Example: a,"b,c",d has two
    /// delimiters outside quotes, giving 3 fields.
    /// </summary>
    private bool SkipRow()
    {
        while (true)
        {
            bool inQuotes = false;
            bool atFieldStart = true;
            bool sawContent = false;
            bool endOfLine = false;
            long delimiters = 0;
            long fieldLen = 0;

            while (!endOfLine)
            {
                if (_pos >= _len && !Fill())
                {
                    if (!sawContent)
                        return false;
                    if (inQuotes)
                        UnterminatedQuotes++;
                    CountSkipped(delimiters);
                    return true;
                }

                ReadOnlySpan<byte> rest = _buf.AsSpan(_pos, _len - _pos);
                if (inQuotes)
                {
                    int q = rest.IndexOf(_quote);
                    if (q < 0)
                    {
                        fieldLen += rest.Length;
                        _pos = _len;
                        if (fieldLen > _maxField)
                            throw TooLong();
                        continue;
                    }
                    fieldLen += q;
                    _pos += q + 1;
                    if (fieldLen > _maxField)
                        throw TooLong();
                    if (_pos >= _len && !Fill())
                    {
                        inQuotes = false;
                        atFieldStart = false;
                    }
                    else if (_buf[_pos] == _quote)
                    {
                        _pos++;
                        fieldLen++;
                    }
                    else
                    {
                        inQuotes = false;
                        atFieldStart = false;
                    }
                    continue;
                }

                int stop = rest.IndexOfAny(_skipStops);
                ReadOnlySpan<byte> plain = stop < 0 ? rest : rest[..stop];
                if (plain.Length > 0)
                {
                    delimiters += plain.Count(_delim);
                    sawContent = true;
                    // A run ending in a delimiter puts the next byte at a field start, which
                    // decides whether a following quote opens a quoted section.
                    atFieldStart = plain[^1] == _delim;
                }
                if (stop < 0)
                {
                    _pos = _len;
                    continue;
                }

                _pos += stop;
                byte b = _buf[_pos];
                if (b == _quote)
                {
                    _pos++;
                    sawContent = true;
                    // A quote anywhere else in a field is data and is simply consumed.
                    if (atFieldStart)
                    {
                        inQuotes = true;
                        fieldLen = 0;
                    }
                    atFieldStart = false;
                }
                else if (b == (byte)'\n')
                {
                    _pos++;
                    endOfLine = true;
                }
                else
                {
                    if (_len - _pos < 2 && !_eof)
                        Fill();
                    if (_pos + 1 < _len && _buf[_pos + 1] == (byte)'\n')
                    {
                        _pos += 2;
                        endOfLine = true;
                    }
                    else if (_loneCr)
                    {
                        _pos++;
                        endOfLine = true;
                    }
                    else
                    {
                        _pos++;
                        sawContent = true;
                        atFieldStart = false;
                    }
                }
            }

            if (sawContent)
            {
                CountSkipped(delimiters);
                return true;
            }
            BlankRows++;
        }
    }

    private void CountSkipped(long delimiters)
    {
        // Field count is delimiters plus one, clamped so a very long line cannot overflow int.
        LastFieldCount = (int)Math.Min(int.MaxValue, delimiters + 1);
        RowsRead++;
    }

    /// <summary>
    /// RowsRead + 1 because the failing row is not counted yet; the limit is shown in whole MB,
    /// rounded down.
    /// </summary>
    private CsvFormatException TooLong() =>
        new($"Row {RowsRead + 1:N0}: a quoted field is longer than {_maxField / (1024 * 1024)} MB, probably a stray quote mark. Check the file around that row.");

    /// <summary>
    /// fieldLen counts source bytes, before any transcoding.
    /// </summary>
    private void Put(RowBuffer row, ReadOnlySpan<byte> s, ref long fieldLen)
    {
        fieldLen += s.Length;
        if (row == null)
            return;
        // Runs of pure ASCII are appended unchanged; otherwise ASCII bytes are copied one by one
        // and each byte of 128 or more is replaced by its UTF-8 bytes from Cp1252.Utf8.
        if (_windows1252 && s.IndexOfAnyExceptInRange((byte)0, (byte)127) >= 0)
        {
            foreach (byte b in s)
            {
                if (b < 128)
                    row.AppendByte(b);
                else
                    row.Append(Cp1252.Utf8[b]);
            }
            return;
        }
        row.Append(s);
    }

    public void Dispose()
    {
        // A stream passed with ownsStream false is left open for the caller.
        if (_ownsStream)
            _stream.Dispose();
    }
}
