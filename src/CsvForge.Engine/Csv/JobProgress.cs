namespace CsvForge.Engine.Csv;

/// <summary>How far a running job has got, in bytes read and rows written.</summary>
public sealed record JobProgress(string Stage, long BytesDone, long BytesTotal, long Rows)
{
    /// <summary>The share of the input read so far, from 0 to 1; 0 when the size is unknown.</summary>
    public double Fraction => BytesTotal > 0 ? Math.Min(1d, (double)BytesDone / BytesTotal) : 0d;
}
