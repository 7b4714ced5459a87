// Stand-in for Parquet.Net's schema types (namespace Parquet.Schema), for the net48 engine build only. Each field
// describes the ParquetSharp column that gives the same Parquet type Parquet.Net writes for it.
namespace Parquet.Schema;

using ParquetSharp;

public enum DateTimeFormat
{
    Timestamp,
}

public enum DateTimeTimeUnit
{
    Micros,
}

public sealed class ParquetSchema(params DataField[] fields)
{
    internal DataField[] Fields { get; } = fields;
}

public abstract class DataField(string name)
{
    public string Name { get; } = name;

    internal abstract Column ToColumn();
}

/// <summary>A column of T; a nullable T or a string makes an optional column.</summary>
public sealed class DataField<T> : DataField
{
    // Every column written here is optional, so whether one may be null needs no keeping.
    public DataField(string name, bool? isNullable = null) : base(name)
    {
    }

    internal override Column ToColumn()
    {
        // ParquetSharp's .NET Framework build maps its own Date type to Parquet's DATE, not the back-ported DateOnly.
        if (typeof(T) == typeof(DateOnly?)) return new Column<Date?>(Name);
        return new Column<T>(Name);
    }
}

/// <summary>An optional timestamp column in microseconds with the given UTC adjustment.</summary>
public sealed class DateTimeDataField : DataField
{
    private readonly bool _isAdjustedToUTC;

    // Only optional microsecond timestamps are written here, so the format, the unit and whether the
    // column may be null need no keeping.
    public DateTimeDataField(string name, DateTimeFormat format, bool isAdjustedToUTC = true, DateTimeTimeUnit? unit = null,
        bool? isNullable = null) : base(name)
    {
        _isAdjustedToUTC = isAdjustedToUTC;
    }

    internal override Column ToColumn() => new Column<DateTime?>(Name, LogicalType.Timestamp(_isAdjustedToUTC, TimeUnit.Micros));
}
