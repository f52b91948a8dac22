/*
 * Describes a group as seen from one member. Its JSON mapping is the mirror of Member: here "id"
 * holds GroupId and "ownerId" holds UserId. Code that moves data between the two types must map
 * the fields by meaning, not by JSON name.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class Membership
{
    /// <summary>
    /// The UserID of the Group Owner
    /// </summary>
    [JsonProperty(PropertyName = "ownerId")]
    [JsonPropertyName("ownerId")]
    public string UserId { get; set; }

    /// <summary>
    /// OwnerID of record
    /// </summary>
    [JsonProperty(PropertyName = "id")]
    [JsonPropertyName("id")]
    public string GroupId { get; set; }

    /// <summary>
    /// Name of group
    /// </summary>
    [JsonProperty(PropertyName = "groupName")]
    [JsonPropertyName("groupName")]
    public string GroupName { get; set; }

    /// <summary>
    /// Has this record been migrated?
    /// </summary>
    [JsonProperty(PropertyName = "isMigrated")]
    [JsonPropertyName("isMigrated")]
    public bool IsMigrated { get; set; }
}
