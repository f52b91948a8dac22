/*
 * Describes a badge: its id, owner, asset location, type, localized name and description, and
 * flags for point filtering and whether it is enabled. Both JSON libraries read and write it under
 * the same property names, and BadgeType is written as the enum member's name rather than its
 * number.
 */
using Elements.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BellaRia.Base;

public class BadgeDefinition
{
    [JsonProperty(PropertyName = "id")]
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonProperty(PropertyName = "ownerId")]
    [System.Text.Json.Serialization.JsonPropertyName("ownerId")]
    public string OwnerId { get; set; }

    [JsonProperty(PropertyName = "assetURL")]
    [System.Text.Json.Serialization.JsonPropertyName("assetURL")]
    public string AssetURL { get; set; }

    /// <summary>
    /// With both converters, the enum appears as its member name in JSON under either serializer,
    /// so renaming a BadgeType member changes the stored data.
    /// </summary>
    [JsonProperty(PropertyName = "badgeType")]
    [JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonPropertyName("badgeType")]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public BadgeType BadgeType { get; set; }

    /// <summary>
    /// Nullable, so a missing or null value stays distinct from an explicit false.
    /// </summary>
    [JsonProperty(PropertyName = "pointFiltering")]
    [System.Text.Json.Serialization.JsonPropertyName("pointFiltering")]
    public bool? PointFiltering { get; set; }

    [JsonProperty(PropertyName = "name")]
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public MultiLanguageValue<string> Name { get; set; }

    [JsonProperty(PropertyName = "description")]
    [System.Text.Json.Serialization.JsonPropertyName("description")]
    public MultiLanguageValue<string> Description { get; set; }

    /// <summary>
    /// Both serializers construct the object before assigning properties, so JSON that has no
    /// "enabled" key produces an enabled badge.
    /// </summary>
    [JsonProperty(PropertyName = "enabled")]
    [System.Text.Json.Serialization.JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;
}
