/*
 * Lets nullable int and long properties accept either a JSON number or a numeric string, with JSON
 * null, an empty or blank string, or the text "null" all read as null. The factory claims only
 * int? and long? and hands each to its own converter. Each Read branches on the current token type
 * and throws a JsonException for anything it cannot turn into a number. Write always emits a plain
 * JSON number or null, so a value read from "360" is written back as 360.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.WebEnvelope.Json;

/// <summary>
/// Nullable numeric alanları (<c>int?</c>, <c>long?</c>) hem JSON sayı hem de sayı içeren
/// string olarak okur. Boş string veya <c>"null"</c> değeri <c>null</c> döner.
/// <code>
///   "line_count":360
///   "line_count":"360"
/// </code>
/// </summary>
public sealed class TolerantNullableNumberConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
    {
        // Only these two exact types match; plain int or long, and other nullable numbers such as
        // short?, are left to other converters.
        return typeToConvert == typeof(int?) || typeToConvert == typeof(long?);
    }

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        // Every type other than int? gets the long converter, which relies on CanConvert having
        // admitted only these two types.
        return typeToConvert == typeof(int?)
            ? new TolerantNullableInt32Converter()
            : new TolerantNullableInt64Converter();
    }
}

/// <summary><c>int?</c> için toleranslı converter.</summary>
public sealed class TolerantNullableInt32Converter : JsonConverter<int?>
{
    public override int? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        if (reader.TokenType == JsonTokenType.Number)
        {
            // GetInt32 fails rather than rounds when the number has a fraction or exceeds the int
            // range, e.g. 360.5 or 3000000000.
            return reader.GetInt32();
        }

        // Fallback: string içinde tam sayı ("360").
        if (reader.TokenType == JsonTokenType.String)
        {
            // Trimming lets " 360 " parse and makes "  " count as empty; the "null" check ignores
            // case, so "NULL" also yields null.
            var str = reader.GetString()?.Trim();
            if (string.IsNullOrEmpty(str) || string.Equals(str, "null", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // NumberStyles.Integer with the invariant culture accepts an optional sign and
            // surrounding whitespace but no separators or decimals, so "-12" parses while "1,000"
            // and "3.5" fall through to the throw.
            if (int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }

        // Reached for booleans, objects, arrays and unparseable strings; for "abc" the message
        // reads Cannot convert 'String' to int?.
        throw new JsonException($"Cannot convert '{reader.TokenType}' to int?");
    }

    public override void Write(Utf8JsonWriter writer, int? value, JsonSerializerOptions options)
    {
        if (value is { } n)
        {
            writer.WriteNumberValue(n);
            return;
        }

        // Null is written explicitly, so the property appears as null in the output.
        writer.WriteNullValue();
    }
}

/// <summary><c>long?</c> için toleranslı converter.</summary>
public sealed class TolerantNullableInt64Converter : JsonConverter<long?>
{
    public override long? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        if (reader.TokenType == JsonTokenType.Number)
        {
            // Same branches as the int? converter, but over the long range.
            return reader.GetInt64();
        }

        if (reader.TokenType == JsonTokenType.String)
        {
            var str = reader.GetString()?.Trim();
            if (string.IsNullOrEmpty(str) || string.Equals(str, "null", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (long.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }

        throw new JsonException($"Cannot convert '{reader.TokenType}' to long?");
    }

    public override void Write(Utf8JsonWriter writer, long? value, JsonSerializerOptions options)
    {
        if (value is { } n)
        {
            writer.WriteNumberValue(n);
            return;
        }

        writer.WriteNullValue();
    }
}
