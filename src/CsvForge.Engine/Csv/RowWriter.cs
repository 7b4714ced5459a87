using System.Buffers;
using System.Text;

namespace CsvForge.Engine.Csv;

/// <summary>
///  <para>Encodes <see cref="RowBuffer"/> straight into a byte buffer: no intermediate string per field.</para>
/// </summary>
public sealed class RowWriter : IDisposable
{
    private readonly Stream _out;
    private readonly bool _ownsStream;
    private readonly WriterOptions _options;
    private byte[] _buf = new byte[1 << 20];
    private int _len;
    private readonly byte[] _nl;
    private readonly SearchValues<byte> _special;
    private readonly Encoding? _target; // null = UTF-8, no conversion needed
    private long _unmappable;
    private bool _bomDone;
    
    /// <summary>
    ///  Gets the total number of rows written.
    /// </summary>
    public long RowsWritten { get; private set; }

    /// <summary>
    ///  Gets the number of bytes written.
    /// </summary>
    public long BytesWritten { get; private set; }

    /// <summary>
    ///  Gets a best-effort estimate of the total output size (bytes written so far plus buffered bytes).
    /// </summary>
    public long ApproxBytes => BytesWritten + _len;
    
    /// <summary>
    ///  Suppresses writing the byte order mark.
    /// </summary>
    public void SuppressBom() => _bomDone = true;
    
    /// <summary>
    ///  Gets the number of Windows-1252 unmappable characters encountered during writing.
    /// </summary>
    public long UnmappableCharacters => _unmappable;

    /// <summary>
    ///  Initializes a new instance of the <see cref="RowWriter"/> class.
    /// </summary>
    /// <param name="output">The output <see cref="System.IO.Stream"/> to write to.</param>
    /// <param name="options">The Writer options to use (e.g. delimiter, quote, newline, encoding).</param>
    /// <param name="ownsStream">If true, the <see cref="RowWriter"/> will dispose of the output stream when it is disposed.</param>
    public RowWriter(Stream output, WriterOptions options, bool ownsStream = true)
    {
        _out    = output;
        _ownsStream = ownsStream;
        _options = options;
        _nl     = Encoding.UTF8.GetBytes(options.Newline);
        _special = SearchValues.Create(stackalloc byte[] { options.Delimiter, options.Quote, (byte)'\n', (byte)'\r' });

        switch (options.Encoding)
        {
            case OutputEncoding.Windows1252:
                // The provider must be registered before code page 1252 can be obtained on .NET.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                _target = Encoding.GetEncoding(1252, new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback);
                break;
            
            case OutputEncoding.Utf16Le:
                _target = new UnicodeEncoding(false, false);
                break;
        }
    }

    private static readonly HashSet<char> Cp1252Chars = BuildChars();
    
    private void WriteBom()
    {
        if (_bomDone)
        {
            return;
        }

        _bomDone = true;
        
        switch (_options.Encoding)
        {
            case OutputEncoding.Utf8Bom:
                _out.Write([0xEF, 0xBB, 0xBF]);
                BytesWritten += 3;
                break;
            
            case OutputEncoding.Utf16Le:
                _out.Write([0xFF, 0xFE]);
                BytesWritten += 2;
                break;
        }
    }
    
    /// <summary>
    ///  Writes a parsed row as a delimited line, applying delimiters and quotes as needed.
    /// </summary>
    public void WriteRow(RowBuffer row)
    {
        // A row with one empty field would otherwise produce a blank line, which reads back as no
        // fields at all.
        if (row.Count == 1 && row.Lengths[0] == 0)
        {
            Ensure(8);
            // A single EMPTY field is written as "" (quoted) so that it can be distinguished from a zero-field record.
            _buf[_len++] = _options.Quote;
            _buf[_len++] = _options.Quote;
        }
        else
        {
            for (int i = 0; i < row.Count; i++)
            {
                if (i > 0)
                {
                    Ensure(1);
                    _buf[_len++] = _options.Delimiter;
                }

                WriteField(row.Data.AsSpan(row.Starts[i], row.Lengths[i]));
            }
        }
        EndRow();
    }

    /// <summary>
    ///  Writes a full delimited list of fields as a CSV row, applying delimiters and quotes as needed. NOT a single field, but a list of fields that should be joined by the delimiter.
    /// </summary>
    public void WriteRow(IReadOnlyList<string> fields)
    {
        // A single empty field is written as "" here too, so it reads back as one field.
        if (fields.Count == 1 && fields[0].Length == 0)
        {
            Ensure(8);
            _buf[_len++] = _options.Quote;
            _buf[_len++] = _options.Quote;
        }
        else
        {
            for (int i = 0; i < fields.Count; i++)
            {
                if (i > 0)
                {
                    Ensure(1);
                    _buf[_len++] = _options.Delimiter;
                }

                // This overload turns each string into UTF-8 first, so both overloads feed the
                // same byte-level quoting.
                WriteField(Encoding.UTF8.GetBytes(fields[i]));
            }
        }

        EndRow();
    }

    private void EndRow()
    {
        Ensure(_nl.Length);
        _nl.CopyTo(_buf, _len);
        _len += _nl.Length;
        RowsWritten++;

        // Flushing once the buffer is within 64 KiB of full keeps the 1 MiB buffer from growing on
        // ordinary rows; only a row larger than the remaining space makes Ensure resize it.
        if (_len >= _buf.Length - 64 * 1024)
        {
            FlushBuffer();
        }
    }

    private void WriteField(ReadOnlySpan<byte> f)
    {
        if (f.IsEmpty)
        {
            return;
        }

        // A field holding no delimiter, quote, CR or LF is copied unquoted; any one of them forces
        // the whole field into quotes.
        if (f.IndexOfAny(_special) < 0)              // fast path: plain field
        {
            Ensure(f.Length);
            f.CopyTo(_buf.AsSpan(_len));
            _len += f.Length;
            return;
        }

        // Worst case every byte is a quote and gets doubled, plus the opening and closing quote: a
        // 10-byte field needs at most 22 bytes.
        Ensure((f.Length * 2) + 2);
        _buf[_len++] = _options.Quote;
        foreach (byte b in f)
        {
            if (b == _options.Quote)
            {
                _buf[_len++] = _options.Quote;    // double it
            }

            _buf[_len++] = b;
        }
        _buf[_len++] = _options.Quote;
    }

    private void Ensure(int extra)
    {
        if (_len + extra <= _buf.Length)
        {
            return;
        }
        Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + extra));
    }

    private void FlushBuffer()
    {
        if (_len == 0)
        {
            return;
        }

        // The BOM goes out before the first data bytes, so the first flush with data writes it and
        // later flushes skip it.
        WriteBom();

        // If it's a UTF-8 encoding, we can write the buffer directly to the output stream because intermediate strings are not needed.
        if (_target is null)
        {
            // Unchanged UTF-8
            _out.Write(_buf, 0, _len);
            BytesWritten += _len;
        }
        else
        {
            // Conversion works on the whole buffer at once; a flush always falls after a complete
            // row, so no UTF-8 sequence is split across chunks.
            string chunk = Encoding.UTF8.GetString(_buf, 0, _len);

            if (_options.Encoding == OutputEncoding.Windows1252)
            {
                // Counting happens before encoding because the encoder silently replaces each
                // unmappable character with "?".
                _unmappable += CountUnmappable(chunk);
            }
            byte[] bytes = _target.GetBytes(chunk);
            _out.Write(bytes, 0, bytes.Length);
            BytesWritten += bytes.Length;
        }

        // Reset buffer position
        _len = 0;
    }

    private static long CountUnmappable(string text)
    {
        long n = 0;
        ReadOnlySpan<char> s = text.AsSpan();
        while (true)
        {
            // ASCII is skipped in bulk; only non-ASCII characters are looked up in the code page
            // set.
            int i = s.IndexOfAnyExceptInRange('\0', (char)0x7F);    // non-ASCII chars
            if (i < 0)
            {
                break;
            }

            if (!Cp1252Chars.Contains(s[i]))
            {
                n++;
            }
            s = s.Slice(i + 1);
        }
        
        return n;
    }

    private static HashSet<char> BuildChars()                // char.ConvertToUtf32 etc. unnecessary for BMP set
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Encoding cp = Encoding.GetEncoding(1252);
        HashSet<char> set = [];
        
        // Each single byte is decoded through code page 1252, so the set holds exactly the
        // characters that code page can represent.
        for (int i = 0; i < 256; i++)
        {
            string s = cp.GetString([(byte)i]);
            if (s.Length == 1)
            {
                set.Add(s[0]);
            }
        }

        return set;
    }
    
    /// <summary>
    ///  Flushes any buffered data to the output stream and ensures the BOM is written if needed.
    /// </summary>
    public void Flush()
    {
        FlushBuffer();
        // Also writes the BOM for an empty output, since FlushBuffer returns early when nothing is
        // buffered.
        WriteBom();
        _out.Flush();
    }

    /// <summary>
    ///  Disposes of the <see cref="RowWriter"/> instance, flushing any buffered data and disposing of the output stream if the writer owns it.
    /// </summary>
    public void Dispose()
    {
        // The stream is disposed even if the final flush throws.
        try
        {
            Flush();
        }
        finally
        {
            if (_ownsStream)
            {
                _out.Dispose();
            }
        }
    }
}
