/*
 * Reads JSON strings into Uri values, accepting relative or absolute text, and writes a Uri back
 * as its ToString() text. Null tokens and empty strings both read as null, and text that
 * Uri.TryCreate rejects raises a JsonException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class JsonUriConverter : JsonConverter<Uri>
{
    public override bool CanConvert(Type typeToConvert)
    {
        // Can only convert Uri and string data types
        return typeToConvert == typeof(string) || typeToConvert == typeof(Uri);
    }

    public override Uri? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // If JSON value is NULL...
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        string jsonText = reader.GetString();

        if (string.IsNullOrEmpty(jsonText))
        {
            return null;
        }

        if (Uri.TryCreate(jsonText, UriKind.RelativeOrAbsolute, out var uri))
        {
            return uri;
        }

        throw new JsonException($"Unable to convert \"{jsonText}\" to Uri. Is it a valid uri?");
    }

    public override void Write(Utf8JsonWriter writer, Uri value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
}
