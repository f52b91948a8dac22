/*
 * Snapshot of cloud workload counters and migration figures, stamped with the time it was
 * captured. Only Newtonsoft.Json is imported, so the System.Text.Json attributes are spelled out
 * in full.
 */
using Newtonsoft.Json;
using System;

namespace BellaRia.Base;

public class CloudStats
{
    /// <summary>
    /// The job counts are nullable, so an absent key reads as null and stays distinct from a real
    /// count of 0.
    /// </summary>
    [JsonProperty(PropertyName = "assetMetadataJobs")]
    [System.Text.Json.Serialization.JsonPropertyName("assetMetadataJobs")]
    public int? AssetMetadataJobs { get; set; }

    [JsonProperty(PropertyName = "assetVariantJobs")]
    [System.Text.Json.Serialization.JsonPropertyName("assetVariantJobs")]
    public int? AssetVariantJobs { get; set; }

    [JsonProperty(PropertyName = "computedAssetMetadata")]
    [System.Text.Json.Serialization.JsonPropertyName("computedAssetMetadata")]
    public int? ComputedAssetMetadata { get; set; }

    [JsonProperty(PropertyName = "computedAssetVariants")]
    [System.Text.Json.Serialization.JsonPropertyName("computedAssetVariants")]
    public int? ComputedAssetVariants { get; set; }

    [JsonProperty(PropertyName = "recordPreprocessJobs")]
    [System.Text.Json.Serialization.JsonPropertyName("recordPreprocessJobs")]
    public int? RecordPreprocessJobs { get; set; }

    [JsonProperty(PropertyName = "uploadJobs")]
    [System.Text.Json.Serialization.JsonPropertyName("uploadJobs")]
    public int? UploadJobs { get; set; }

    /// <summary>
    /// Unlike the job counts, these doubles cannot be null and read as 0 when absent.
    /// </summary>
    [JsonProperty(PropertyName = "migrationTasksInQueue")]
    [System.Text.Json.Serialization.JsonPropertyName("migrationTasksInQueue")]
    public double MigrationTasksInQueue { get; set; }

    [JsonProperty(PropertyName = "migrationRecordsPerMinute")]
    [System.Text.Json.Serialization.JsonPropertyName("migrationRecordsPerMinute")]
    public double MigrationRecordsPerMinute { get; set; }

    /// <summary>
    /// Reads as DateTime.MinValue when the key is missing.
    /// </summary>
    [JsonProperty(PropertyName = "captureTimestamp")]
    [System.Text.Json.Serialization.JsonPropertyName("captureTimestamp")]
    public DateTime CaptureTimestamp { get; set; }
}
