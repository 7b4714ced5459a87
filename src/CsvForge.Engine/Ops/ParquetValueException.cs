/*
 * An exception that is a RecipeException, carrying only the message it is given.
 */
using CsvForge.Engine.Recipes;

namespace CsvForge.Engine.Ops;

/// <summary>A recipe error.</summary>
public class ParquetValueException : RecipeException
{
    public ParquetValueException(string message) : base(message)
    {
    }
}
