/*
 * Checks both converter factories directly, using options that hold only them. Arrays bind from
 * real arrays or from a string holding a JSON array. A blank string or null binds as null, while a
 * comma list in a string or a bare number throws. Nullable int and long bind from numbers or
 * trimmed numeric strings, with "" and "NULL" giving null. Thousands separators and booleans
 * throw, and writing is unchanged.
 */
using System.Text.Json;
using PriroTec.WebEnvelope.Json;

namespace PriroTec.WebEnvelope.Tests;

public sealed class ConverterTests
{
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new TolerantArrayConverterFactory(), new TolerantNullableNumberConverterFactory() },
    };

    [Fact]
    public void Array_converter_reads_arrays_strings_blanks_and_nulls_and_rejects_the_rest()
    {
        Assert.Equal([1, 2], JsonSerializer.Deserialize<int[]>("[1,2]", Options)!);
        Assert.Empty(JsonSerializer.Deserialize<int[]>("\"[]\"", Options)!);
        Assert.Null(JsonSerializer.Deserialize<int[]>("\" \"", Options));
        Assert.Null(JsonSerializer.Deserialize<int[]>("null", Options));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<int[]>("\"1,2\"", Options));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<int[]>("3", Options));
        Assert.Equal("[1,2]", JsonSerializer.Serialize(new[] { 1, 2 }, Options));
    }

    [Fact]
    public void Nullable_number_converters_read_numbers_and_numeric_strings_and_reject_the_rest()
    {
        Assert.Equal(360, JsonSerializer.Deserialize<int?>("\" 360 \"", Options));
        Assert.Equal(9_000_000_000L, JsonSerializer.Deserialize<long?>("9000000000", Options));
        Assert.Null(JsonSerializer.Deserialize<int?>("\"\"", Options));
        Assert.Null(JsonSerializer.Deserialize<long?>("\"NULL\"", Options));
        Assert.Null(JsonSerializer.Deserialize<long?>("null", Options));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<int?>("\"1,000\"", Options));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<long?>("\"1,000\"", Options));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<long?>("true", Options));
        // Writing keeps null because these options, unlike toolJson, do not set WhenWritingNull.
        Assert.Equal("""{"A":360,"B":null}""", JsonSerializer.Serialize(new { A = (int?)360, B = (long?)null }, Options));
    }
}
