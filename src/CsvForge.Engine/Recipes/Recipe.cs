using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CsvForge.Engine.Recipes;

/// <summary>
/// A saveable chain of steps: the file you share with someone who shouldn't have to pick their way through
/// thirty menus every Monday. JSON because it's configuration a person reads and diffs.
/// </summary>
public sealed class Recipe
{
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "";
    public string? Description { get; set; }

    public RecipeInput Input { get; set; } = new();
    public List<RecipeStep> Steps { get; set; } = new();
    public RecipeOutput Output { get; set; } = new();

    /// <summary>
    /// Camel-case names are written and read case-insensitively, nulls are left out when writing,
    /// and // comments are skipped when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        // Lenient about commas, strict about keys: a recipe with a typo'd key fails with "unknown field"
        // instead of running with the default.
        AllowTrailingCommas = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// Every JSON error becomes a RecipeException. The literal JSON null deserialises to null,
    /// which counts as an empty recipe.
    /// </summary>
    public static Recipe Parse(string json)
    {
        try
        {
            var recipe = JsonSerializer.Deserialize<Recipe>(json, Options)
                         ?? throw new RecipeException("The recipe file is empty.");
            // Any version other than 1 is refused outright, never guessed at.
            if (recipe.Version != 1) throw new RecipeException($"This recipe is version {recipe.Version}; this CsvForge reads version 1.");
            return recipe;
        }
        catch (JsonException e) { throw new RecipeException("The recipe file is not valid: " + e.Message); }
    }

    /// <summary>
    /// Any IO exception from reading the file passes through unwrapped.
    /// </summary>
    public static Recipe Load(string path) => Parse(File.ReadAllText(path));

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    public void Save(string path)
    {
        // The target folder is created first. GetFullPath makes sure a bare filename still has a
        // parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Written as UTF-8 without a BOM.
        File.WriteAllText(path, ToJson(), new System.Text.UTF8Encoding(false));
    }
}

public sealed class RecipeInput
{
    /// <summary>
    /// Delimiter, Encoding and Headers are strings, so the engine has to check their values.
    /// </summary>
    public string Delimiter { get; set; } = "auto";  // "auto" or a literal like ";"
    public string Encoding { get; set; } = "auto";
    /// <summary>
    /// A null Header is left out of the saved JSON, which keeps auto-detect on reload.
    /// </summary>
    public bool?  Header { get; set; }                // null = auto-detect
    public int    SkipLines { get; set; }
    public string? FixedWidth { get; set; }           // column1:8,column2:17:number
    public string? Sheet { get; set; }                // for .xlsx / .xlsm
    public string Headers { get; set; } = "union";    // "union" (pad gaps), "strict" (refuse to guess) or "position"
    public bool Merge { get; set; }                   // multi-file: stack them all into one
    public bool SourceColumn { get; set; }
}

public sealed class RecipeStep
{
    public string Op { get; set; } = "";
    public List<string>? Columns { get; set; }
    /// <summary>
    /// Used by select to append every column that isn't listed, in file order.
    /// </summary>
    public bool Rest { get; set; }                     // select: every column not listed, in file order
    public Dictionary<string, string>? Map { get; set; }
    public List<RecipeCondition>? Where { get; set; }
    public string? Column { get; set; }                // scalar-op convention: which column
    public string? Find { get; set; }
    public string? With { get; set; }
    public bool Regex { get; set; }
    public bool? IgnoreCase { get; set; }
    public List<string>? Keys { get; set; }
    /// <summary>
    /// Filter joins its conditions with "all" (and) or "any" (or); Predicate.Compile receives this
    /// as its any flag.
    /// </summary>
    public string Match { get; set; } = "all";         // filter: "all" (and) or "any" (or)
    public bool Trim { get; set; }                     // dedupe: trim the key values before comparing
    public string Keep { get; set; } = "first";        // dedupe: "first" | "last"
    public bool WriteDuplicates { get; set; }          // dedupe: write the duplicates file
    public bool Optional { get; set; }                 // skip the step, with a warning, when a column it names is missing
    public List<SortKey>? By { get; set; }
    public string? From { get; set; }                  // fixDates: how the dates are written (mdy, dmy, ymd or a format)
    public string? To { get; set; }                    // fixDates: the format to write (yyyy-MM-dd when not set)
    public string? Decimal { get; set; }
    public int? Decimals { get; set; }
    public string? OnError { get; set; }               // "blank" | "keep" | "fail"
    public List<RecipeRule>? Rules { get; set; }       // validate
    public string? Invalid { get; set; }
}

/// <summary>A validate rule for one column.</summary>
public sealed class RecipeRule
{
    public string Column { get; set; } = "";
    public string Type { get; set; } = "text";         // text | number | date
    public bool Required { get; set; }
    public string? Min { get; set; }
    public string? Max { get; set; }
    public int? MaxLength { get; set; }
    public string? Pattern { get; set; }               // a .NET regex the whole value must match
    public List<string>? OneOf { get; set; }
    public string? From { get; set; }
}

public sealed class SortKey
{
    public string Column { get; set; } = "";
    public string Order { get; set; } = "asc";
    public string Type { get; set; } = "text";         // text | number | date
    public bool? IgnoreCase { get; set; }              // null = ignore case
    public string? From { get; set; }
}

public sealed class RecipeCondition
{
    public string Column { get; set; } = "";
    /// <summary>
    /// This default covers a missing "is" key; the compiler also maps a null Is to equals, and the
    /// operators it accepts go beyond this list.
    /// </summary>
    public string Is { get; set; } = "equals";         // equals | notEquals | contains | notContains | startsWith | endsWith | isEmpty | isNotEmpty | greaterThan | lessThan | matches
    public string? Value { get; set; }
    public string Type { get; set; } = "text";         // text | number | date — number/date compare as values, not text
    public bool? IgnoreCase { get; set; }              // null = ignore case
}

public sealed class RecipeOutput
{
    public string Format { get; set; } = "csv";        // csv | tsv | xlsx | parquet
    public string? Delimiter { get; set; }             // null = same as input
    public string Encoding { get; set; } = "auto";
    public bool? Bom { get; set; }
    public string LineEnding { get; set; } = "auto";
    public string Name { get; set; } = "{input}_out";
    public string Folder { get; set; } = "";
    public string ParquetTypes { get; set; } = "text"; // text | auto
    public SplitSpec? Split { get; set; }
}

public sealed class SplitSpec
{
    public string By { get; set; } = "rows";           // rows | column | size
    /// <summary>
    /// A default split of one million rows per file, or 100 MB per file when splitting by size.
    /// </summary>
    public long Rows { get; set; } = 1_000_000;
    public int SizeMb { get; set; } = 100;
    public string? Column { get; set; }
}

public class RecipeException : System.Exception
{
    public RecipeException(string message) : base(message) { }
}
