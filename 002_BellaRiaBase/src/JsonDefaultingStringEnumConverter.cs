/*
 * System.Text.Json converter that writes an enum by its name and reads it from a name (any letter
 * case) or a number. A name or number the enum does not define, or an empty string, reads as the
 * default value given to the constructor (the enum's zero value when none is given), so data from
 * a newer service with more members still loads. JsonStringEnumConverterAttribute creates it with
 * the default taken from the attribute.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class JsonDefaultingStringEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    private readonly T _defaultValue;

    public JsonDefaultingStringEnumConverter() : this(default)
    {
    }

    public JsonDefaultingStringEnumConverter(T defaultValue)
    {
        _defaultValue = defaultValue;
    }

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
            {
                var text = reader.GetString();
                if (!string.IsNullOrWhiteSpace(text)
                    && !IsNumeric(text)
                    && Enum.TryParse(text, true, out T parsed)
                    && Enum.IsDefined(parsed))
                {
                    return parsed;
                }
                return _defaultValue;
            }

            case JsonTokenType.Number:
            {
                if (reader.TryGetInt64(out var number))
                {
                    var value = (T)Enum.ToObject(typeof(T), number);
                    if (Enum.IsDefined(value))
                        return value;
                }
                return _defaultValue;
            }

            default:
                // Skip whatever else stands here (an object or array) so the reader stays in step.
                reader.Skip();
                return _defaultValue;
        }
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(Enum.IsDefined(value) ? value.ToString() : _defaultValue.ToString());
    }

    // Enum.TryParse accepts "5" as the member with value 5; names must not be digits here.
    private static bool IsNumeric(string text)
    {
        var trimmed = text.Trim();
        return trimmed.Length > 0 && (char.IsDigit(trimmed[0]) || trimmed[0] == '-' || trimmed[0] == '+');
    }
}
