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
    Millis,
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

/// <summary>A column of T; a nullable T (or a nullable string) makes an optional column.</summary>
public sealed class DataField<T>(string name, bool? isNullable = null) : DataField(name)
{
    internal override Column ToColumn()
    {
        // A string column is optional unless it was declared otherwise.
        if (typeof(T) == typeof(string) && isNullable == false) throw new NotSupportedException("Only optional text columns are written.");
        // ParquetSharp's .NET Framework build maps its own Date type to Parquet's DATE, not the back-ported DateOnly.
        if (typeof(T) == typeof(DateOnly?)) return new Column<Date?>(Name);
        return new Column<T>(Name);
    }
}

/// <summary>A timestamp column with the given UTC adjustment and unit.</summary>
public sealed class DateTimeDataField : DataField
{
    private readonly bool _isAdjustedToUTC;
    private readonly DateTimeTimeUnit? _unit;
    private readonly bool? _isNullable;

    // Timestamp is the only format there is here, so the format needs no keeping.
    public DateTimeDataField(string name, DateTimeFormat format, bool isAdjustedToUTC = true, DateTimeTimeUnit? unit = null,
        bool? isNullable = null) : base(name)
    {
        _isAdjustedToUTC = isAdjustedToUTC;
        _unit = unit;
        _isNullable = isNullable;
    }

    internal override Column ToColumn()
    {
        var timeUnit = _unit switch
        {
            DateTimeTimeUnit.Micros => TimeUnit.Micros,
            _ => TimeUnit.Millis,
        };
        var logicalType = LogicalType.Timestamp(_isAdjustedToUTC, timeUnit);
        return _isNullable == true ? new Column<DateTime?>(Name, logicalType) : new Column<DateTime>(Name, logicalType);
    }
}
