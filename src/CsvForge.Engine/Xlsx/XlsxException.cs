using System;

namespace CsvForge.Engine.Xlsx;

/// <summary>
/// Represents errors that occur during XLSX processing or workbook handling operations.
/// </summary>
public sealed class XlsxException(string message) : Exception(message);
