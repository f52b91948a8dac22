/*
 * Reports progress on a registration: an id, a token, the current state and an error string. The
 * state is written to JSON by member name in both serializers. The derived flags are excluded from
 * JSON and are recomputed from State on every read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BellaRia.Base;

[JsonObject(MemberSerialization.OptIn)]
public class RegistrationStatus
{
    [JsonProperty(PropertyName = "id")]
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonProperty(PropertyName = "token")]
    [System.Text.Json.Serialization.JsonPropertyName("token")]
    public string Token { get; set; }

    [JsonProperty(PropertyName = "state")]
    [System.Text.Json.Serialization.JsonPropertyName("state")]
    [JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public RegistrationState State { get; set; }

    [JsonProperty(PropertyName = "error")]
    [System.Text.Json.Serialization.JsonPropertyName("error")]
    public string Error { get; set; }

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsDone => State == RegistrationState.Done;

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsFailed => State == RegistrationState.Failed;

    /// <summary>
    /// Done and Failed are the only states that count as resolved, so any other state means the
    /// registration is still in progress.
    /// </summary>
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsResolved => State == RegistrationState.Done || State == RegistrationState.Failed;
}
