/*
 * Holds the basic identity of a stored record: its id, owner, name, asset and thumbnail URIs and
 * global version, with JSON names shared by both serializers.
 */
using Elements.Core;
using Newtonsoft.Json;
using System;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

/// <summary>
/// OptIn makes Newtonsoft.Json serialize only members with JsonProperty. System.Text.Json ignores
/// this attribute, so any new property needs both attributes to keep the two outputs the same.
/// </summary>
[Serializable]
[JsonObject(MemberSerialization.OptIn)]
public class RecordInfo
{
    /// <summary>
    /// The JSON key is recordId, not id.
    /// </summary>
    [JsonProperty(PropertyName = "recordId")]
    [JsonPropertyName("recordId")]
    public string Id { get; set; }

    [JsonProperty(PropertyName = "ownerId")]
    [JsonPropertyName("ownerId")]
    public string OwnerId { get; set; }

    [JsonProperty(PropertyName = "name")]
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonProperty(PropertyName = "assetUri", Required = Required.Default)]
    [JsonPropertyName("assetUri")]
    public string AssetURI { get; set; }

    [JsonProperty(PropertyName = "thumbnailUri", Required = Required.Default)]
    [JsonPropertyName("thumbnailUri")]
    public string ThumbnailURI { get; set; }

    /// <summary>
    /// A missing globalVersion reads as 0.
    /// </summary>
    [JsonProperty(PropertyName = "globalVersion", Required = Required.Default)]
    [JsonPropertyName("globalVersion")]
    public int GlobalVersion { get; set; }
}
