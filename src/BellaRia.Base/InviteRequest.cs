/*
 * Describes one invitation request between two users for a session, with an optional response and
 * the resulting session info. Newtonsoft and System.Text.Json both serialize it under the same key
 * names. Clone and ToString both go through System.Text.Json, so only serialized properties
 * survive them.
 */
using System.Text.Json;
using JsonConverter = Newtonsoft.Json.JsonConverterAttribute;
using JsonIgnore = Newtonsoft.Json.JsonIgnoreAttribute;
using JsonProperty = Newtonsoft.Json.JsonPropertyAttribute;
using JsonPropertyName = System.Text.Json.Serialization.JsonPropertyNameAttribute;
using JsonStringEnumConverter = Newtonsoft.Json.Converters.StringEnumConverter;
using TextJsonConverter = System.Text.Json.Serialization.JsonConverterAttribute;
using TextJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;
using TextJsonStringEnumConverter = System.Text.Json.Serialization.JsonStringEnumConverter;

namespace BellaRia.Base;

public class InviteRequest
{
    [JsonProperty("inviteRequestId")]
    [JsonPropertyName("inviteRequestId")]
    public string InviteRequestId { get; set; }

    [JsonProperty("userIdToInvite")]
    [JsonPropertyName("userIdToInvite")]
    public string UserIdToInvite { get; set; }

    [JsonProperty("usernameToInvite")]
    [JsonPropertyName("usernameToInvite")]
    public string UsernameToInvite { get; set; }

    [JsonProperty("requestingFromUserId")]
    [JsonPropertyName("requestingFromUserId")]
    public string RequestingFromUserId { get; set; }

    [JsonProperty("requestingFromUsername")]
    [JsonPropertyName("requestingFromUsername")]
    public string RequestingFromUsername { get; set; }

    [JsonProperty("forSessionId")]
    [JsonPropertyName("forSessionId")]
    public string ForSessionId { get; set; }

    [JsonProperty("forSessionName")]
    [JsonPropertyName("forSessionName")]
    public string ForSessionName { get; set; }

    /// <summary>
    /// Serialized under the key isContactOfHost, which differs from the property name.
    /// </summary>
    [JsonProperty("isContactOfHost")]
    [JsonPropertyName("isContactOfHost")]
    public bool? IsContactWithHost { get; set; }

    /// <summary>
    /// Both serializers write the enum by member name rather than by number; null means no response
    /// is set.
    /// </summary>
    [JsonProperty("response")]
    [JsonPropertyName("response"), JsonConverter(typeof(JsonStringEnumConverter))]
    [TextJsonConverter(typeof(TextJsonStringEnumConverter))]
    public InviteRequestResponse? Response { get; set; }

    [JsonProperty("invite")]
    [JsonPropertyName("invite")]
    public SessionInfo Invite { get; set; }

    /// <summary>
    /// True once an Invite is attached or Response holds any value, and false only when both are
    /// null; both serializers ignore it, so it is recomputed from those two after Clone.
    /// </summary>
    [TextJsonIgnore]
    [JsonIgnore]
    public bool IsGranted => Invite != null || Response.HasValue;

    /// <summary>
    /// Makes a copy by round-tripping through System.Text.Json, which produces new objects for the
    /// nested values that serialize; IsGranted is left out of the payload.
    /// </summary>
    public InviteRequest Clone()
    {
        return JsonSerializer.Deserialize<InviteRequest>(JsonSerializer.Serialize(this));
    }

    public override string ToString()
    {
        return JsonSerializer.Serialize(this);
    }
}
