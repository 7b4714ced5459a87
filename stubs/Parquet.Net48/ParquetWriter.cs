// Stand-in for Parquet.Net's writer (namespace Parquet), for the net48 engine build only: Parquet.Net has no
// .NET Framework build. It offers exactly the members ParquetFileSink calls and writes real Parquet files
// through ParquetSharp (the Apache Parquet C++ library), whose native library must sit next to the program.
namespace Parquet;

using Parquet.Schema;
using ParquetSharp;
using ParquetSharp.IO;

/// <summary>Snappy is the only method the engine writes with.</summary>
public enum CompressionMethod
{
    Snappy,
}

public sealed class ParquetOptions
{
    public CompressionMethod CompressionMethod { get; set; } = CompressionMethod.Snappy;
}

public sealed class ParquetWriter
{
    private ParquetFileWriter? _file;

    private ParquetWriter(ParquetFileWriter file) => _file = file;

    /// <summary>Starts a file on the stream, which stays open afterwards as it does with Parquet.Net.</summary>
    public static Task<ParquetWriter> CreateAsync(ParquetSchema schema, Stream output, ParquetOptions? formatOptions = null)
    {
        var columns = schema.Fields.Select(f => f.ToColumn()).ToArray();
        return Task.FromResult(new ParquetWriter(new ParquetFileWriter(output, columns, LogicalTypeFactory.Default, Compression.Snappy,
            leaveOpen: true)));
    }

    public ParquetRowGroupWriter CreateRowGroup() => new(_file!.AppendRowGroup());

    /// <summary>Writes the footer. A second call does nothing, as the sink may dispose again after a failure.</summary>
    public ValueTask DisposeAsync()
    {
        var file = _file;
        _file = null;
        if (file is not null)
            using (file)
                file.Close();
        return default;
    }
}

/// <summary>One row group; each column is written once, in schema order, as Parquet.Net also requires.</summary>
public sealed class ParquetRowGroupWriter : IDisposable
{
    private readonly RowGroupWriter _group;

    internal ParquetRowGroupWriter(RowGroupWriter group) => _group = group;

    public Task WriteAsync(DataField field, ArraySegment<string> values)
    {
        using var column = _group.NextColumn();
        using var writer = column.LogicalWriter<string>();
        writer.WriteBatch(values.Array!, values.Offset, values.Count);
        return Task.CompletedTask;
    }

    public Task WriteAsync<T>(DataField field, ReadOnlyMemory<T?> values) where T : struct
    {
        using var column = _group.NextColumn();
        // ParquetSharp's .NET Framework build knows its own Date type, not the back-ported DateOnly.
        if (typeof(T) == typeof(DateOnly))
        {
            var dates = ((ReadOnlyMemory<DateOnly?>)(object)values).Span;
            var converted = new Date?[dates.Length];
            for (var i = 0; i < dates.Length; i++)
                if (dates[i] is { } d) converted[i] = new Date(d.Year, d.Month, d.Day);
            using var dateWriter = column.LogicalWriter<Date?>();
            dateWriter.WriteBatch(converted);
        }
        else
        {
            using var writer = column.LogicalWriter<T?>();
            writer.WriteBatch(values.Span);
        }
        return Task.CompletedTask;
    }

    public void Dispose() => _group.Dispose();
}
