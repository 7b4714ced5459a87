/*
 * Holds one resolved sort key and builds it from a recipe entry, rejecting unknown order or type
 * values and constructing a DateReader for date keys before any sorting starts.
 */
using CsvForge.Engine.Recipes;

namespace CsvForge.Engine.Ops;

/// <summary>One resolved sort key: which column, how, and in which direction.</summary>
public sealed record SortKeySpec(int Column, bool Descending, SortKind Kind, bool IgnoreCase,
    string? DateFrom = null)
{
    internal static SortKeySpec FromRecipe(SortKey k, string[] header)
    {
        int col = ColumnResolver.Find(header, k.Column);
        // A missing or blank order means ascending, and matching ignores case and surrounding
        // spaces, so " DESC " is descending.
        bool desc = (k.Order ?? "asc").Trim().ToLowerInvariant() switch
        {
            "asc" or "ascending" or "" => false,
            "desc" or "descending" => true,
            _ => throw new RecipeException($"Step \"sort\", column \"{k.Column}\": \"order\" must be asc or desc."),
        };
        // A missing type means text, and "numeric" is accepted as number.
        SortKind kind = (k.Type ?? "text").Trim().ToLowerInvariant() switch
        {
            "text" or "" => SortKind.Text,
            "number" or "numeric" => SortKind.Number,
            "date" => SortKind.Date,
            _ => throw new RecipeException($"Step \"sort\", column \"{k.Column}\": \"type\" must be text, number or date."),
        };
        if (kind == SortKind.Date)
        {
            _ = new DateReader(k.From, "sort"); // validate the format up front
        }
        // Case is ignored unless the recipe says otherwise.
        return new SortKeySpec(col, desc, kind, k.IgnoreCase ?? true, k.From);
    }
}
