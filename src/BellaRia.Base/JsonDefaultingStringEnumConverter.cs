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
                return TryParseName(reader.GetString(), out var parsed) ? parsed : _defaultValue;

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

    /// <summary>
    /// A defined member's name, in any letter case. Enum.TryParse also takes "5" as the member with
    /// value 5; a name must not be digits here.
    /// </summary>
    internal static bool TryParseName(string? text, out T value)
    {
        value = default;
        var trimmed = text?.Trim();
        return !string.IsNullOrEmpty(trimmed)
            && !char.IsDigit(trimmed[0]) && trimmed[0] != '-' && trimmed[0] != '+'
            && Enum.TryParse(trimmed, true, out value)
            && Enum.IsDefined(value);
    }
}
