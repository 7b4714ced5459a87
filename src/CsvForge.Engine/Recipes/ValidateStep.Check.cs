/*
 * Checks one cell against one validation rule and gives back a short problem phrase, or null when
 * the cell passes. Tests run in a fixed order and the first failure is the only one reported:
 * emptiness, length, the type with its range, then pattern and allowed values.
 */
using System;
using System.Globalization;
using System.Text;

namespace CsvForge.Engine.Recipes;

public sealed partial class ValidateStep
{
    /// <summary>What is wrong with one cell under one rule, or null when nothing is. The wording
    /// leaves the value out, so the report can count the same problem across rows.</summary>
    private static string? Check(ValidateStep.Rule rule, ReadOnlySpan<byte> field)
    {
        string raw = Encoding.UTF8.GetString(field);
        string text = raw.Trim();
        // Emptiness is judged on the trimmed text, so a cell of spaces counts as empty, and an
        // empty cell that is not required skips every later test.
        if (text.Length == 0)
        {
            return rule.Required ? "is empty" : null;
        }
        // Length is measured on the untrimmed text, so padding counts: "ab  " fails a maximum of
        // 3.
        if (rule.MaxLength is int max && raw.Length > max)
        {
            return $"is longer than {max} characters";
        }

        switch (rule.Type)
        {
            case "integer" or "number":
            {
                if (!NumberParser.TryParse(text.AsSpan(), out double v))
                {
                    return "is not a number";
                }
                if (rule.Type == "integer" && v != Math.Floor(v))
                {
                    return "is not a whole number";
                }
                // A comparison with an unset MinNum or MaxNum is false, so a missing bound checks
                // nothing, and .Value is reached only when the bound is set.
                if (v < rule.MinNum)
                {
                    return $"is below the minimum of {rule.MinNum.Value.ToString(CultureInfo.InvariantCulture)}";
                }
                if (v > rule.MaxNum)
                {
                    return $"is above the maximum of {rule.MaxNum.Value.ToString(CultureInfo.InvariantCulture)}";
                }
                break;
            }
            case "date":
            {
                if (!rule.Dates!.TryRead(text, out DateTime d))
                {
                    return "is not a date";
                }
                if (d < rule.MinDate)
                {
                    return $"is before {rule.MinDate:yyyy-MM-dd}";
                }
                if (d > rule.MaxDate)
                {
                    return $"is after {rule.MaxDate:yyyy-MM-dd}";
                }
                break;
            }
            // Only a failing boolean or email returns here; a passing one falls through to the
            // pattern and allowed-value tests.
            case "boolean" when !IsBool(text.AsSpan()):
                return "is not a yes/no value";
            case "email" when !LooksLikeEmail(text):
                return "is not an email address";
        }

        if (rule.Pattern is not null && !rule.Pattern.IsMatch(text))
        {
            return "does not match the pattern";
        }
        if (rule.OneOf is not null && !rule.OneOf.Contains(text))
        {
            return "is not one of the allowed values";
        }
        return null;
    }
}
