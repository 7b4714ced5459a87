using System.Diagnostics;
using CsvForge.Core.Config;
using CsvForge.Core.Licensing;
using CsvForge.Engine;
using CsvForge.Engine.Recipes;

namespace CsvForge.Cli;

public static partial class CliApp
{
    /// <summary>
    /// Runs a built recipe within the plan's limits, reports it and adds it to the run log: the
    /// shared end of "run" and of every simple command.
    /// </summary>
    private static int Execute(Recipe recipe, List<string> inputs, Args a, TextWriter output, TextWriter error,
        CancellationToken ct, Plan plan, string recipeName)
    {
        var sw = Stopwatch.StartNew();
        var logPath = a.Has("--log") ? Path.GetFullPath(a.Get("--log")) : Paths.RunLogFile;
        // As the help says, --out names a folder or a file: an existing folder, a path ending in a
        // separator or a name without an extension is a folder.
        var target = a.Has("--out") ? a.Get("--out") : null;
        var isFolder = target != null
            && (Directory.Exists(target) || Path.EndsInDirectorySeparator(target) || !Path.HasExtension(target));
        RunResult result;
        try
        {
            result = RecipeRunner.Run(recipe, inputs, new RunOptions
            {
                Limits = plan.Limits,
                Ct = ct,
                OutputFolder = isFolder ? Path.GetFullPath(target!) : null,
                OutputPath = target != null && !isFolder ? Path.GetFullPath(target) : null,
                TempFolder = Paths.TempDir,
            });
        }
        catch (Exception e)
        {
            // A failed run is logged with the code RunAsync will give it, then left for RunAsync to report.
            WriteRunLog(logPath, recipeName, inputs, null, e.Message,
                e switch { EditionLimitException => Refused, OperationCanceledException => BadArguments, _ => Failed },
                sw.Elapsed);
            throw;
        }
        if (!a.Flag("--quiet"))
        {
            output.WriteLine(result.Summary());
            foreach (var f in result.Files) output.WriteLine("  wrote " + f);
        }
        foreach (var w in result.Warnings) error.WriteLine("Warning: " + w);
        var code = result.Warnings.Count > 0 ? Warnings : Ok;
        WriteRunLog(logPath, recipeName, inputs, result, null, code, sw.Elapsed);
        return code;
    }
}
