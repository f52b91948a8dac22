/*
 * Models a person shown as a supporter. An abstract base holds the shared identity and profile
 * fields, and two subclasses each add what kind of credit or shout-out the person gets. Both JSON
 * libraries write that kind as its enum name.
 */
using System.Text.Json.Serialization;
using Elements.Data;

namespace BellaRia.Base;

public abstract class SupporterBase : IIdentifiable
{
    [JsonPropertyName("id")]
    public RecordId Id { get; set; }
    
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; }

    /// <summary>
    /// The four optional fields start as null and stay null unless the incoming data sets them.
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "supportSource")]
    [JsonPropertyName("supportSource")]
    public string? SupportSource { get; set; } = null;

    [Newtonsoft.Json.JsonProperty(PropertyName = "username")]
    [JsonPropertyName("username")]
    public string? Username { get; set; } = null;

    [Newtonsoft.Json.JsonProperty(PropertyName = "iconUrl")]
    [JsonPropertyName("iconUrl")]
    public string? IconURL { get; set; } = null;

    [Newtonsoft.Json.JsonProperty(PropertyName = "userId")]
    [JsonPropertyName("userId")]
    public string? UserId { get; set; } = null;
}

public class CreditUser : SupporterBase
{
    /// <summary>
    /// Both serializers write the enum member's name rather than its number, so renaming a member
    /// changes the JSON.
    /// </summary>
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
