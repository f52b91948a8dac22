using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BellaRia.Base;

// Permits converting to/from JSON text representation (eg "Anyone") and numeric JSON representation (eg 5)
// For output, only number is used
// For input, either representation is accepted
public class NewtonsoftJsonTransitionEnumConverter : StringEnumConverter
{
    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        writer.WriteValue((int)value!);
    }
}
