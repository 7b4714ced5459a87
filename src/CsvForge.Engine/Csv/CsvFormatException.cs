/*
 * Exception raised when a row or a quoted field exceeds a size limit.
 */
using System;

namespace CsvForge.Engine.Csv;

public sealed class CsvFormatException : Exception
{
    public CsvFormatException(string message) : base(message) { }
}
