/*
 * A stored record (an item or world in an inventory): who owns it, its id, name and path, what
 * kind it is, its asset and thumbnail, tags, the assets it uses, its version and, after a move
 * between clouds, its migration metadata.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class Record : IRecord
{
    [JsonProperty(PropertyName = "id")]
    [JsonPropertyName("id")]
    public string RecordId { get; set; }

    [JsonProperty(PropertyName = "ownerId")]
    [JsonPropertyName("ownerId")]
    public string OwnerId { get; set; }

    [JsonProperty(PropertyName = "ownerName")]
    [JsonPropertyName("ownerName")]
    public string OwnerName { get; set; }

    [JsonProperty(PropertyName = "name")]
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonProperty(PropertyName = "path")]
    [JsonPropertyName("path")]
    public string Path { get; set; }

    [JsonProperty(PropertyName = "recordType")]
    [JsonPropertyName("recordType")]
    public string RecordType { get; set; }

    [JsonProperty(PropertyName = "assetUri")]
    [JsonPropertyName("assetUri")]
    public string AssetURI { get; set; }

    [JsonProperty(PropertyName = "thumbnailUri")]
    [JsonPropertyName("thumbnailUri")]
    public string ThumbnailURI { get; set; }

    [JsonProperty(PropertyName = "tags")]
    [JsonPropertyName("tags")]
    public HashSet<string> Tags { get; set; }

    [JsonProperty(PropertyName = "assetManifest")]
    [JsonPropertyName("assetManifest")]
    public List<DBAsset> AssetManifest { get; set; }

    [JsonProperty(PropertyName = "version")]
    [JsonPropertyName("version")]
    public RecordVersion Version { get; set; }

    [JsonProperty(PropertyName = "creationTime")]
    [JsonPropertyName("creationTime")]
    public DateTime CreationTime { get; set; }

    [JsonProperty(PropertyName = "lastModificationTime")]
    [JsonPropertyName("lastModificationTime")]
    public DateTime LastModificationTime { get; set; }

    [JsonProperty(PropertyName = "migrationMetadata")]
    [JsonPropertyName("migrationMetadata")]
    public MigrationMetadata MigrationMetadata { get; set; }

    /// <summary>
    /// Owner and record id in one string, e.g. "U-someone:R-Home".
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public string CombinedRecordId => $"{OwnerId}:{RecordId}";

    /// <summary>
    /// Counts a local change: the local version goes up by one and the given machine and user
    /// become the last to have modified the record. The global version stays.
    /// </summary>
    public void IncrementLocalVersion(string machineId, string userId)
    {
        Version = new RecordVersion(Version.GlobalVersion, Version.LocalVersion + 1, userId, machineId);
    }
}
