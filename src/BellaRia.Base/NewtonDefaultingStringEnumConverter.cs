/*
 * Newtonsoft.Json converter that writes an enum by its name and reads it from a name (any letter
 * case) or a number. A name or number the enum does not define, an empty string or null reads as
 * the default value given to the constructor (the enum's zero value when none is given), so data
 * from a newer service with more members still loads.
 */
using Newtonsoft.Json;
using System;

namespace BellaRia.Base;

public class NewtonDefaultingStringEnumConverter<T> : JsonConverter where T : struct, Enum
{
    private readonly T _defaultValue;

    public NewtonDefaultingStringEnumConverter() : this(default)
    {
    }

    public NewtonDefaultingStringEnumConverter(T defaultValue)
    {
        _defaultValue = defaultValue;
    }

    public override bool CanConvert(Type objectType)
    {
        var type = Nullable.GetUnderlyingType(objectType) ?? objectType;
        return type == typeof(T);
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        var isNullable = Nullable.GetUnderlyingType(objectType) != null;

        switch (reader.TokenType)
        {
            case JsonToken.Null:
            case JsonToken.Undefined:
                return isNullable ? null : _defaultValue;

            case JsonToken.String:
                return JsonDefaultingStringEnumConverter<T>.TryParseName(reader.Value?.ToString(), out var parsed) ? parsed : _defaultValue;

            case JsonToken.Integer:
            {
                try
                {
                    var number = Convert.ToInt64(reader.Value);
                    var value = (T)Enum.ToObject(typeof(T), number);
                    return Enum.IsDefined(value) ? value : _defaultValue;
                }
                catch (Exception e) when (e is OverflowException || e is InvalidCastException)
                {
                    return _defaultValue;
                }
            }

            default:
                // Skip whatever else stands here (an object or array) so the reader stays in step.
                reader.Skip();
                return _defaultValue;
        }
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        var enumValue = (T)value;
        writer.WriteValue(Enum.IsDefined(enumValue) ? enumValue.ToString() : _defaultValue.ToString());
    }
}
