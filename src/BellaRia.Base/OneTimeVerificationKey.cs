/*
 * Builds and checks ids for one-time verification keys and holds a key's owner, id and use.
 * GenerateRecordAccessBaseId can provide the baseId passed to GenerateId.
 */
using Elements.Core;
using Newtonsoft.Json;
using System;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

[JsonObject(MemberSerialization.OptIn)]
public class OneTimeVerificationKey
{
    /// <summary>
    /// Gives "K-", then baseId, then a colon only when baseId is not blank, then a 64-length crypto
    /// token. For example, "abc" gives "K-abc:" plus the token, and null gives "K-" plus the token.
    /// </summary>
    public static string GenerateId(string baseId = null)
    {
        return "K-" + baseId
            + (String.IsNullOrWhiteSpace(baseId) ? "" : ":")
            + CryptoHelper.GenerateCryptoToken(64);
    }

    /// <summary>
    /// Checks only the "K-" prefix, not the length or the token.
    /// </summary>
    public static bool IsValidId(string id)
    {
        return id != null && id.StartsWith("K-");
    }

    /// <summary>
    /// Joins the two ids with a colon and passes the result to CryptoHelper.HashIDToToken.
    /// </summary>
    public static string GenerateRecordAccessBaseId(string accessingOwnerId, string recordId)
    {
        return CryptoHelper.HashIDToToken(accessingOwnerId + ":" + recordId, null);
    }

    [JsonProperty("ownerId")]
    [JsonPropertyName("ownerId")]
    public string OwnerId { get; set; }

    [JsonProperty("id")]
    [JsonPropertyName("id")]
    public string KeyId { get; set; }

    [JsonProperty("keyUse", Required = Required.Default)]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("keyUse")]
    public VerificationKeyUse Use { get; set; }

}
