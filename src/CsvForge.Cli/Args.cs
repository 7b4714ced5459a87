using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace CsvForge.Cli;

/// <summary>
/// A usage mistake — shown as a short message, never a crash stack.
/// </summary>
internal sealed class UsageException : Exception
{
    public UsageException(string message) : base(message)
    {
    }
}

/// <summary>
/// <para>
/// The <c>--name value</c> command-line reading, in one small spot.
/// Missing values and numbers that don't fit turn into a
/// <see cref="UsageException"/> with a message a person can act on.
/// </para>
/// </summary>
internal sealed class Args
{
    /// <summary>
    /// Both option stores ignore case, so "--Out" and "--out" are the same key and the later one
    /// wins.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _flags = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Anything not starting with <c>--</c>.</summary>
    public List<string> Positional { get; } = [];

    private static readonly HashSet<string> Flags = new(StringComparer.OrdinalIgnoreCase)
    {
        "--quiet", "--trim", "--ignore-case", "--duplicates", "--count",
        "--source-column", "--strict", "--by-position", "--no-header",
        "--header", "--bom", "--no-bom", "--no-trim", "--xlsx", "--suggest",
        "--sheets", "--help"
    };

    /// <summary>Reads the arguments that follow the command word.</summary>
    public Args(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (!a.StartsWith("--", StringComparison.Ordinal))
            {
                Positional.Add(a);
                continue;
            }

            // Only names in Flags skip the value; an unknown "--name" always takes the following
            // token as its value.
            if (Flags.Contains(a))
            {
                _flags.Add(a);
                continue;
            }

            if (i + 1 >= args.Length)
            {
                // A name-value option in last place has no token left to take, so this is a usage
                // error rather than an index past the end.
                throw new UsageException($"{a} needs a value.");
            }

            // Consumes the next token as the value even when it starts with "--", so "--out
            // --quiet" stores "--quiet" as the value of --out. A repeated name keeps the last
            // value.
            _values[a] = args[++i];
        }
    }

    /// <summary>
    /// Reads like the constructor without throwing: false, with <paramref name="pos"/> at the name
    /// that lacks its value; on success <paramref name="pos"/> is the argument count.
    /// </summary>
    public static bool TryParse(string[] args, [NotNullWhen(true)] out Args? a, out int pos)
    {
        // The constructor's walk, only to find where it would throw.
        for (pos = 0; pos < args.Length; pos++)
        {
            if (!args[pos].StartsWith("--", StringComparison.Ordinal) || Flags.Contains(args[pos]))
            {
                continue;
            }

            if (pos + 1 >= args.Length)
            {
                a = null;
                return false;
            }

            pos++;
        }

        a = new Args(args);
        return true;
    }

    /// <summary>True when a switch was given.</summary>
    public bool Flag(string name) => _flags.Contains(name);

    /// <summary>True when a <c>--name value</c> pair was given at all.</summary>
    public bool Has(string name) => _values.ContainsKey(name);

    /// <summary>The value of a <c>--name value</c> pair.</summary>
    public string Get(string name, string? def = null) =>
        _values.TryGetValue(name, out var v) ? v
        : def ?? throw new UsageException($"{name} is missing.");

    /// <summary>A whole number > 0, or a clear message.</summary>
    public long Long(string name)
    {
        // Text that fails to parse, overflows long, or is zero or negative all get this same
        // message.
        if (!long.TryParse(Get(name), out var n) || n <= 0)
        {
            throw new UsageException($"{name} must be a whole number above zero.");
        }

        return n;
    }

    /// <summary>A whole number >= 0, or a clear message.</summary>
    public long LongOrZero(string name)
    {
        if (!long.TryParse(Get(name), out var n) || n < 0)
        {
            throw new UsageException($"{name} must be a whole number (0 or more).");
        }

        return n;
    }
}
