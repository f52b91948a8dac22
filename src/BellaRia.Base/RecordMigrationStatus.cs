/*
 * Record counters of an account migration for one owner (the user or one of their groups): how
 * many records there are, how many were moved, already present, in conflict or failed, the assets
 * and bytes to upload and uploaded, and which records are being moved right now. Updated() stamps
 * LastUpdate after each change. The transfer code locks on the instance while it changes it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BellaRia.Base
{
    public class RecordMigrationStatus
    {
        [JsonProperty(PropertyName = "totalRecordCount")]
        [System.Text.Json.Serialization.JsonPropertyName("totalRecordCount")]
        public int TotalRecordCount { get; set; }

        [JsonProperty(PropertyName = "migratedRecordCount")]
        [System.Text.Json.Serialization.JsonPropertyName("migratedRecordCount")]
        public int MigratedRecordCount { get; set; }

        [JsonProperty(PropertyName = "alreadyMigratedRecordCount")]
        [System.Text.Json.Serialization.JsonPropertyName("alreadyMigratedRecordCount")]
        public int AlreadyMigratedRecordCount { get; set; }

        /// <summary>
        /// Records in conflict are also listed in FailedRecords.
        /// </summary>
        [JsonProperty(PropertyName = "conflictedRecordCount")]
        [System.Text.Json.Serialization.JsonPropertyName("conflictedRecordCount")]
        public int ConflictedRecordCount { get; set; }

        [JsonProperty(PropertyName = "failedRecords")]
        [System.Text.Json.Serialization.JsonPropertyName("failedRecords")]
        public List<RecordMigrationFailure> FailedRecords { get; set; }

        [JsonProperty(PropertyName = "assetsToUpload")]
        [System.Text.Json.Serialization.JsonPropertyName("assetsToUpload")]
        public int AssetsToUpload { get; set; }

        [JsonProperty(PropertyName = "assetsUploaded")]
        [System.Text.Json.Serialization.JsonPropertyName("assetsUploaded")]
        public int AssetsUploaded { get; set; }

        [JsonProperty(PropertyName = "bytesToUpload")]
        [System.Text.Json.Serialization.JsonPropertyName("bytesToUpload")]
        public long BytesToUpload { get; set; }

        [JsonProperty(PropertyName = "bytesUploaded")]
        [System.Text.Json.Serialization.JsonPropertyName("bytesUploaded")]
        public long BytesUploaded { get; set; }

        [JsonProperty(PropertyName = "currentlyMigratingRecords")]
        [System.Text.Json.Serialization.JsonPropertyName("currentlyMigratingRecords")]
        public HashSet<string> CurrentlyMigratingRecords { get; set; } = new HashSet<string>();

        [JsonProperty(PropertyName = "recordSearchPhase")]
        [System.Text.Json.Serialization.JsonPropertyName("recordSearchPhase")]
        public string RecordSearchPhase { get; set; }

        [JsonProperty(PropertyName = "lastUpdate")]
        [System.Text.Json.Serialization.JsonPropertyName("lastUpdate")]
        public DateTime LastUpdate { get; set; }

        /// <summary>
        /// Records that are done, one way or another: moved, already present, or failed (which
        /// includes those in conflict).
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public int TotalProcessedRecordCount => MigratedRecordCount + AlreadyMigratedRecordCount + (FailedRecords?.Count ?? 0);

        public void Updated()
        {
            LastUpdate = DateTime.UtcNow;
        }
    }
}
