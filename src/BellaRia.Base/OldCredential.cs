/*
 * Records a former credential together with the time it changed and a free-form string naming the
 * source of the change. Opt-in mode limits Newtonsoft to the three marked properties.
 */
using Newtonsoft.Json;
using System;

namespace BellaRia.Base;

[JsonObject(MemberSerialization.OptIn)]
public class OldCredential
{
    [JsonProperty(PropertyName = "credential")]
    [System.Text.Json.Serialization.JsonPropertyName("credential")]
    public string Credential { get; set; }

    [JsonProperty(PropertyName = "changedOn")]
    [System.Text.Json.Serialization.JsonPropertyName("changedOn")]
    public DateTime ChangedOn { get; set; }

    [JsonProperty(PropertyName = "changeSource")]
    [System.Text.Json.Serialization.JsonPropertyName("changeSource")]
    public string ChangeSource { get; set; }
}
