using System.Text.Json.Serialization;
using Elements.Data;

namespace BellaRia.Base;

public abstract class SupporterBase : IIdentifiable
{
    [JsonPropertyName("id")]
    public RecordId Id { get; set; }
    
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; }
}

public class CreditUser : SupporterBase
{
    [Newtonsoft.Json.JsonProperty(PropertyName = "creditType")]
    [JsonPropertyName("creditType")]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public CreditType CreditType { get; set; }
}

public class ShoutOutUser : SupporterBase
{
    [Newtonsoft.Json.JsonProperty(PropertyName = "shoutoutType")]
    [JsonPropertyName("shoutoutType")]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public LaunchShoutoutType ShoutoutType { get; set; }
}
