using System.Globalization;
using System.Text;
using System.Text.Unicode;

namespace CsvForge.Engine.Csv;

/// <summary>
///  <para>Reads the head of the file and makes an overridable guess as to encoding, delimiter, newline, and header.</para>
///  <para>Small files are read whole; for large ones the delimiter vote counts ONLY complete rows.</para>
/// </summary>
public static class Sniffer
{
    /// <summary>
    ///  Detects the source encoding from a BOM, from the NUL byte pattern of BOM-less UTF-16, or from UTF-8 validity, falling back to Windows-1252.
    /// </summary>
    public static (SourceEncoding Encoding, int BomLength) DetectEncoding(ReadOnlySpan<byte> sample, bool wholeFile)
    {
        // UTF-32 has to go first because its LE BOM begins with the
        // UTF-16 LE BOM (FF FE).
        if (sample.Length >= 4)
        {
            // The UTF-32 LE BOM starts with FF FE, so this check must come before the UTF-16 LE
            // one or the file would be taken as UTF-16.
            if ((sample[0] == 0xFF && sample[1] == 0xFE && sample[2] == 0x00 && sample[3] == 0x00) ||
                (sample[0] == 0x00 && sample[1] == 0x00 && sample[2] == 0xFE && sample[3] == 0xFF))
            {
                throw new CsvFormatException(
                    "This file is UTF-32, which CsvForge does not read. Save it as UTF-8 or UTF-16 and try again.");
            }
        }

        if (sample.Length >= 3 && sample[0] == 0xEF && sample[1] == 0xBB && sample[2] == 0xBF)
        {
            return (SourceEncoding.Utf8, 3);
        }
        
        if (sample.Length >= 2 && sample[0] == 0xFF && sample[1] == 0xFE)
        {
            return (SourceEncoding.Utf16Le, 2);
        }
        
        if (sample.Length >= 2 && sample[0] == 0xFE && sample[1] == 0xFF)
        {
            return (SourceEncoding.Utf16Be, 2);
        }

        // BOM-less UTF-16: many NUL bytes, nearly all at odd (LE) or even (BE) positions.
        if (sample.Length >= 16)              // at least 8 code units
        {
            int even = 0;
            int odd = 0;
            // Only the first 64 KiB are scanned for NUL bytes.
            int lim = Math.Min(sample.Length, 65536);
            for (int i = 0; i < lim; i++)
            {
                if (sample[i] == 0x00)
                {
                    if ((i & 1) == 0)
                    {
                        even++;
                    }
                    else
                    {
                        odd++;
                    }
                }
            }

            // More than a fifth of the scanned bytes must be NUL; then one parity must outweigh
            // the other fourfold, e.g. 400 odd against 90 even means little-endian.
            if (even + odd > lim / 5)
            {
                if (odd > even * 4)
                {
                    return (SourceEncoding.Utf16Le, 0);
                }
                if (even > odd * 4)
                {
                    return (SourceEncoding.Utf16Be, 0);
                }
            }
        }

        // Valid UTF-8, or mojibake.
        int take = sample.Length;
        // A truncated sample may end inside a multi-byte character, so up to three trailing bytes
        // are dropped before giving up on UTF-8.
        for (int cut = 0; cut <= 3 && cut <= take; cut++)
        {
            if (Utf8.IsValid(sample.Slice(0, take - cut)))
            {
                return (SourceEncoding.Utf8, 0);
            }

            if (wholeFile)
            {
                // With the whole file in hand, a trailing invalid sequence is real, so no shorter
                // prefix is tried.
                break; // a whole file cut cannot offer a partial rune
            }
        }

        // Anything that is not valid UTF-8 is read as Windows-1252.
        return (SourceEncoding.Windows1252, 0);
    }

    /// <summary>
    ///  Picks the candidate delimiter whose rows most consistently share one field count of at least two; wider rows break ties.
    /// </summary>
    public static byte DetectDelimiter(byte[] sample, int length, bool wholeFile)
    {
        byte best = (byte)',';
        double bestScore = -1;
        foreach (byte d in Candidates)
        {
            using MemoryStream ms = new(sample, 0, length, false);
            using RowReader r = new(
                ms,
                new CsvDialect { Delimiter = d, MaxFieldBytes = RowReader.DefaultFieldLimit, LoneCrIsNewline = !HasLf(sample, length) },
                startOffset: 0);

            List<int> widths = [];
            try
            {
                // At most 100 rows per candidate are counted.
                while (widths.Count < 100 && r.ReadRow())
                {
                    widths.Add(r.LastFieldCount);
                }
            }
            catch (CsvFormatException)
            {
                // Probably unbalanced quote with this delimiter – not a candidate. Move on.
                continue;
            }

            // On truncated data, don't count final row
            if (!wholeFile && widths.Count > 1)
            {
                // In a truncated sample the last row may be cut short, so its width is dropped as
                // long as another row remains.
                widths.RemoveAt(widths.Count - 1);
            }
            if (widths.Count == 0)
            {
                continue;
            }

            // The most common width wins; among equally common widths the larger one is taken.
            var mode = widths.GroupBy(c => c).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First();

            // A single column means this delimiter split nothing.
            if (mode.Key < 2)
            {
                continue;
            }

            // Consistency share times a confidence factor that reaches 1 at 5 rows, plus a tiny
            // width bonus: 8 of 10 rows at width 4 gives 0.8 + 0.0004.
            double score = (double)mode.Count() / widths.Count * Math.Min(1, 0.5 + (widths.Count / 10.0)) + (mode.Key * 0.0001); // Width, the only surviving tie-breaker
            // A candidate must beat the earlier best by more than rounding noise, so on a true tie
            // the earlier candidate in the list keeps the win.
            if (score > bestScore + 1e-9)
            {
                bestScore = score;
                best = d;
            }
        }
        return best;
    }

    private static readonly byte[] Candidates = [(byte)',', (byte)'\t', (byte)';', (byte)'|'];

    /// <summary>
    ///  Looks for a line feed in the byte array. Used to determine whether the dialect treats a lone CR as a newline.
    /// </summary>
    public static bool HasLf(byte[] sample, int length)
        => sample.AsSpan(0, length).Contains((byte)0x0A);

    /// <summary>
    ///  <para>Counts CRLF against lone CR and lone LF.</para>
    /// </summary>
    public static string DetectNewline(byte[] sample, int length)
    {
        Span<byte> s = sample.AsSpan(0, length);
        
        int crlf = 0;
        int lf = 0;
        int cr = 0;
        
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == 0x0A)
            {
                if (i > 0 && s[i - 1] == 0x0D)
                {
                    crlf++;
                }
                else
                {
                    lf++;
                }
            }
            else if (s[i] == 0x0D && (i + 1 >= s.Length || s[i + 1] != 0x0A))
            {
                cr++;
            }
        }
        
        // No newline in the sample: default to CRLF.
        if (crlf == 0 && lf == 0 && cr == 0)
        {
            return "\r\n";
        }
        
        // CRLF wins ties; between lone LF and lone CR, LF wins ties.
        if (crlf >= lf && crlf >= cr)
        {
            return "\r\n";
        }
        
        return lf < cr ? "\r" : "\n";
    }

    /// <summary>
    ///  Decides if the first physical row looks like a header, i.e. none of its (non-empty) fields parse as a number or a date, and at least one field is non-empty.
    /// </summary>
    public static bool LooksLikeHeader(string[] firstRow)
    {
        if (firstRow.Length == 0)
        {
            return false;
        }

        foreach (string f in firstRow)
        {
            string t = f.Trim();
            if (t.Length == 0)
            {
                continue;
            }
            
            if (NumberParser.TryParse(t.AsSpan(), out _))
            {
                return false;
            }

            // Length 6 to 30 and a leading digit keep words like month names from being mistaken
            // for dates.
            if (t.Length is >= 6 and <= 30 && DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out _) && char.IsDigit(t[0]))
            {
                return false;
            }
        }

        // At least one named field.
        return firstRow.Any(c => c.Trim().Length > 0);
    }
}
