/*
 * Stores a user's TOTP secret as a base32 string together with recovery codes. SecretKey lets
 * callers work with the raw bytes instead.
 */
using Newtonsoft.Json;
using OtpNet;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class TOTP_Key
{
    [JsonProperty("userId")]
    [JsonPropertyName("userId")]
    public string UserId { get; set; }

    [JsonProperty("secretKeyBase32")]
    [JsonPropertyName("secretKeyBase32")]
    public string SecretKeyBase32 { get; set; }

    /// <summary>
    /// Both serializers ignore this property, so only the base32 string is stored.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    [Newtonsoft.Json.JsonIgnore]
    public byte[] SecretKey
    {
        // There is no backing field: each get decodes again, so changing the returned array
        // changes nothing stored.
        get => Base32Encoding.ToBytes(SecretKeyBase32);
        set => SecretKeyBase32 = Base32Encoding.ToString(value);
    }

    [JsonProperty("recoveryCodes", Required = Required.Default)]
    [JsonPropertyName("recoveryCodes")]
    public List<string> RecoveryCodes { get; set; }
}
