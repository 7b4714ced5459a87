using CsvForge.Engine.Csv;

namespace CsvForge.Engine.Recipes;

/// <summary>
///  <para>How a step handles a value it cannot process: keep it, empty it, or fail the run.</para>
/// </summary>
public enum ErrorMode { Keep, Empty, Fail }

// The step interfaces. Lives in Recipes — Csv is the bottom of
// the dependency order and must not know steps or the pipeline exist.

/// <summary>
///  <para>What a validate step does with a row that breaks a rule: Report → count only,
///  Reject → the row goes to the reject file, Fail → the run fails.</para>
/// </summary>
public enum InvalidMode { Report, Reject, Fail }

/// <summary>
///  <para>A step that can count what it does and report those counts.</para>
/// </summary>
public interface IReportingStep : IRowStep
{
    /// <summary>
    /// Whether the step should count what it does while applying rows.
    /// </summary>
    bool Counting { get; set; }

    /// <summary>
    /// Returns lines describing the counts the step has gathered.
    /// </summary>
    IEnumerable<string> Report();
}

/// <summary>
///  <para>A single row-level step of a recipe.</para>
/// </summary>
public interface IRowStep
{
    /// <summary>
    ///  Applies the step to the row. Returns false if the row should be omitted from the final output (like in FILTER).
    /// </summary>
    bool Apply(RowBuffer row);
}
