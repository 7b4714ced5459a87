/*
 * Trims whitespace in place by moving each field's start and shrinking its length, so no bytes are
 * copied. Apply trims every field or only the listed indexes inside the row, and always keeps the
 * row.
 */
using CsvForge.Engine.Csv;

namespace CsvForge.Engine.Recipes;

/// <summary>Strips whitespace from the edges of text fields, byte-wise, no copying.</summary>
internal sealed class TrimStep : IRowStep
{
    private readonly int[]? _columns;

    public TrimStep(int[]? columns) => _columns = columns;

    public bool Apply(RowBuffer row)
    {
        if (_columns is null)
        {
            for (int i = 0; i < row.Count; ++i) TrimField(row, i);
        }
        else
        {
            foreach (int i in _columns)
                if (i < row.Count) TrimField(row, i);
        }
        return true;
    }

    private static void TrimField(RowBuffer row, int i)
    {
        int start = row.Starts[i], end = start + row.Lengths[i];
        byte[] b = row.Data;
        // UTF-8 non-breaking space (C2 A0) counts as whitespace. Bytes only, no decoding.
        while (start < end && IsSpace(b[start])) ++start;
        while (end > start && IsSpace(b[end - 1])) --end;
        // Stripping a non-breaking space can expose more ASCII whitespace, so it is trimmed again.
        // For example, the bytes C2 A0, space, 'a' become just 'a'.
        while (end - start >= 2 && b[start] == 0xC2 && b[start + 1] == 0xA0)
        {
            start += 2;
            while (start < end && IsSpace(b[start])) ++start;
        }
        while (end - start >= 2 && b[end - 2] == 0xC2 && b[end - 1] == 0xA0)
        {
            end -= 2;
            while (end > start && IsSpace(b[end - 1])) --end;
        }
        // Only the field's bounds change; the bytes in Data stay where they are.
        row.Starts[i] = start;
        row.Lengths[i] = end - start;
    }

    private static bool IsSpace(byte b) => b == ' ' || b == '\t' || b == '\r' || b == '\n';
}
