using System.Buffers;
using CsvForge.Engine.Csv;

namespace CsvForge.Engine.Recipes;

// A test applied to the bytes of a single field.

internal delegate bool FieldTest(ReadOnlySpan<byte> field);
