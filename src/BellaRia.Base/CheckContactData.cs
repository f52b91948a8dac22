/*
 * Carries an owner id, a verification key and a list of contact strings that are checked together.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class CheckContactData
{
    [JsonProperty("ownerId")]
    [JsonPropertyName("ownerId")]
    public string OwnerId { get; set; }

    [JsonProperty("verificationKey")]
    [JsonPropertyName("verificationKey")]
    public string VerificationKey { get; set; }

    /// <summary>
    /// The list may arrive null or empty.
    /// </summary>
    [JsonProperty("contacts")]
    [JsonPropertyName("contacts")]
    public List<string> Contacts { get; set; }
}
