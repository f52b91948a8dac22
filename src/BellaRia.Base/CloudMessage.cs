/*
 * Returns the Message field of a JSON body, or the body itself when there is none.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class CloudMessage
{
    [JsonPropertyName("Message")]
    [JsonProperty(PropertyName = "Message")]
    public string Message { get; set; }

    public static string ExtractMessage(string content)
    {
        try
        {
            // Null object or null Message falls back to content; a parse exception on plain text
            // such as "oops" goes to the catch, which also returns "oops".
            return JsonConvert.DeserializeObject<CloudMessage>(content)?.Message ?? content;
        }
        catch
        {
            return content;
        }
    }
}
