/*
 * Kept on a record that was moved from another cloud: which migration moved it, from where and
 * when, its version at the source, the version it replaced at the target, the asset manifest it
 * had before the move and the metadata of an earlier migration of the same record.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class MigrationMetadata
{
    [JsonProperty(PropertyName = "migrationId")]
    [JsonPropertyName("migrationId")]
    public string MigrationId { get; set; }

    [JsonProperty(PropertyName = "migrationSource")]
    [JsonPropertyName("migrationSource")]
    public string MigrationSource { get; set; }

    [JsonProperty(PropertyName = "migratedOn")]
    [JsonPropertyName("migratedOn")]
    public DateTime MigratedOn { get; set; }

    [JsonProperty(PropertyName = "sourceVersion")]
    [JsonPropertyName("sourceVersion")]
    public RecordVersion SourceVersion { get; set; }

    /// <summary>
    /// Null until the record replaced an existing one at the target.
    /// </summary>
    [JsonProperty(PropertyName = "targetVersion")]
    [JsonPropertyName("targetVersion")]
    public RecordVersion? TargetVersion { get; set; }

    [JsonProperty(PropertyName = "assetManifest")]
    [JsonPropertyName("assetManifest")]
    public List<DBAsset> AssetManifest { get; set; }

    [JsonProperty(PropertyName = "previousMigration")]
    [JsonPropertyName("previousMigration")]
    public MigrationMetadata PreviousMigration { get; set; }
}
