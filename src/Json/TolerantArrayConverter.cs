using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.WebEnvelope.Json;

/// <summary>
/// Hem JSON array hem de string olarak serileştirilmiş JSON array'i destekler.
/// <br/>
/// Asistanların ürettiği iletiler bazen array'i <b>JSON string olarak</b> gönderir, örneğin
/// <c>"prompts":"[\"a\"]"</c> ya da <c>"prompts":"[]"</c>. System.Text.Json bunu normalde
/// reddeder; bu converter string içeriğini array olarak deserialize eder. Null veya boş string <c>null</c> döner.
/// </summary>
public class TolerantArrayConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
    {
        // Matches every array type, not only element types that appear in tool arguments.
        return typeToConvert.IsArray && typeToConvert.GetElementType() is not null;
    }

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        var elementType = typeToConvert.GetElementType()!;
        var converterType = typeof(TolerantArrayConverter<>).MakeGenericType(elementType);
        return (JsonConverter)Activator.CreateInstance(converterType)!;
    }
}

public class TolerantArrayConverter<T> : JsonConverter<T[]>
{
    public override T[]? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        if (reader.TokenType == JsonTokenType.StartArray)
        {
            // The inner call reads the whole array through the stripped options, so this converter
            // is not entered again for it.
            var opts = StripFactory(options);
            return JsonSerializer.Deserialize<T[]>(ref reader, opts);
        }

        if (reader.TokenType == JsonTokenType.String)
        {
            var text = reader.GetString();
            // A blank or whitespace-only string becomes null rather than an empty array, while
            // "[]" still yields an empty array.
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            var opts = StripFactory(options);
            // The string is parsed as a complete JSON document; text that is not a valid array
            // throws a JsonException.
            return JsonSerializer.Deserialize<T[]>(text, opts);
        }

        throw new JsonException($"Cannot convert '{reader.TokenType}' to {typeof(T).Name}[]");
    }

    public override void Write(Utf8JsonWriter writer, T[]? value, JsonSerializerOptions options)
    {
        var opts = StripFactory(options);
        JsonSerializer.Serialize(writer, value, opts);
    }

    /// <summary>
    /// Recursion guard: inner <see cref="JsonSerializer.Deserialize{T}(string,JsonSerializerOptions)"/> calls
    /// must not re-enter this converter, otherwise the same array type would be handed back to it
    /// and recurse infinitely.
    /// </summary>
    private static JsonSerializerOptions StripFactory(JsonSerializerOptions options)
    {
        // Copying the options leaves the caller's instance intact, though every call allocates a
        // new options object.
        var copy = new JsonSerializerOptions(options);
        for (var i = copy.Converters.Count - 1; i >= 0; i--)
        {
            if (copy.Converters[i] is TolerantArrayConverterFactory)
            {
                copy.Converters.RemoveAt(i);
            }
        }

        return copy;
    }
}
