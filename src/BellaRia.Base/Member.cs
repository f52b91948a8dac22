/*
 * Records one user's membership in one group. The JSON names do not match the property names: "id"
 * holds UserId and "ownerId" holds GroupId. Both serializers go by the attributes, so renaming a
 * property keeps the JSON shape, but changing an attribute name does not. The two legacy byte
 * counts are nullable and marked Obsolete, so code that reads them gets compiler warnings.
 */
using System;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class Member
{
    /// <summary>
    /// UserID of the member (has nothing to do with assets OR actual owner ID!)
    /// </summary>
    [JsonProperty(PropertyName = "id")]
    [JsonPropertyName("id")]
    public string UserId { get; set; }

    /// <summary>
    /// The group's owner ID
    /// </summary>
    [JsonProperty(PropertyName = "ownerId")]
    [JsonPropertyName("ownerId")]
    public string GroupId { get; set; }

    /// <summary>
    /// Has this record been migrated?
    /// </summary>
    [JsonProperty(PropertyName = "isMigrated")]
    [JsonPropertyName("isMigrated")]
    public bool IsMigrated { get; set; }

    /// <summary>
    /// Nullable, so a record without quota data carries null instead of a zero that reads as a real
    /// quota.
    /// </summary>
    [Obsolete]
    [JsonProperty(PropertyName = "quotaBytes")]
    [JsonPropertyName("quotaBytes")]
    public long? LegacyQuotaBytes { get; set; }

    [Obsolete]
    [JsonProperty(PropertyName = "usedBytes")]
    [JsonPropertyName("usedBytes")]
    public long? LegacyUsedBytes { get; set; }
}
