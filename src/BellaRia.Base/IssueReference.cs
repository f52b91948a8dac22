/*
 * Points at one issue by number within an issue system and records the action tied to it. Both
 * enums are written as names rather than integers by either JSON library.
 */
using Newtonsoft.Json;
using Renderite.Shared;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class IssueReference
{
    /// <summary>
    /// Defaults to 0 when the key is absent.
    /// </summary>
    [JsonPropertyName("issueNumber")]
    [JsonProperty(PropertyName = "issueNumber")]
    public int IssueNumber { get; set; }

    [JsonPropertyName("issueSystem")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonProperty(PropertyName = "issueSystem")]
    public IssueSystem System { get; set; }

    [JsonPropertyName("issueAction")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonProperty(PropertyName = "issueAction")]
    public IssueAction Action { get; set; }
}
