using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

// Permits converting to/from JSON text representation (eg "Anyone") and numeric JSON representation (eg 5)
// For output, only number is used
// For input, either representation is accepted
public class JsonTransitionEnumConverter<T> : JsonConverter<T> where T : struct
{
    public JsonTransitionEnumConverter() : this(null)
    {
    }
    public JsonTransitionEnumConverter(JsonSerializerOptions options)
    {
    }

    public override bool CanConvert(Type typeToConvert) => typeof(T).IsAssignableFrom(typeToConvert);

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // If JSON value is NULL...
        if (reader.TokenType == JsonTokenType.Null)
        {
            return default;     // Convert NULL to the default enum value
        }
        else if (reader.TokenType == JsonTokenType.Number)
        {
            return (T)(object)reader.GetInt32();    // Convert # to enum value, or create new enum val
        }

        string jsonText = reader.GetString();

        if (string.IsNullOrEmpty(jsonText))
        {
            return default;     // Default value of underlying type, eg 0
        }

        // Convert string to equivalent enum constant, case-sensitive first, then case-insensitive
        if (!Enum.TryParse(jsonText, false, out T enumValue)
            && !Enum.TryParse(jsonText, true, out enumValue))
        {
            throw new JsonException($"Unable to convert \"{jsonText}\" to Enum.");
        }

        return enumValue;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => writer.WriteNumberValue((int)(object)value);
}
