using System.Globalization;

namespace CsvForge.Engine.Ops;

public static partial class TypeDetector
{
    /// <summary>Counts one cell under the first kind it can be read as: empty, number, yes/no, date or text.</summary>
    private static void Add(Acc a, ReadOnlySpan<byte> field, long rowNumber)
    {
        // No number or date the parsers read is longer than 64 characters.
        if (field.Length > 64)
        {
            CountAsText(a, ClassText, rowNumber, field);
            return;
        }
        Span<char> buffer = stackalloc char[64];
        DecodeUtf8(field, buffer, out int n);
        ReadOnlySpan<char> t = buffer[..n].Trim();
        if (t.IsEmpty)
        {
            a.Empty++;
            return;
        }

        if (NumberParser.TryParse(t, out double v))
        {
            if (v == Math.Floor(v)) a.Integer++; else a.Decimal++;
            // Anything beyond a plain invariant number (currency signs, separators, a percent,
            // brackets, a decimal comma) is what fixNumbers would clean.
            if (!double.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                                 CultureInfo.InvariantCulture, out _))
                a.Dirty++;
            return;
        }
        if (IsBool(t))
        {
            a.Boolean++;
            return;
        }
        if (FlexDate.TryParse(t, DateOrder.Mdy, out _, out bool hasTime, out _))
        {
            a.Date++;
            if (hasTime) a.DateTime++;
            if (!IsIso(t)) a.NonIso++;
            // Read strictly both ways, a date tells its order only when one way fails.
            bool mdy = FlexDate.TryParse(t, DateOrder.Mdy, out _, out _, out bool ambiguous, strict: true);
            bool dmy = FlexDate.TryParse(t, DateOrder.Dmy, out _, out _, out _, strict: true);
            if (mdy && !dmy) a.MdyOnly++;
            else if (dmy && !mdy) a.DmyOnly++;
            else if (ambiguous) a.Ambiguous++;
            return;
        }
        CountAsText(a, ClassText, rowNumber, field);
    }
}
