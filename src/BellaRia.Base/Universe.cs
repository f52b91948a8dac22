using Newtonsoft.Json;
using System;
using System.Text.Json.Serialization;

namespace BellaRia.Base
{
    public class Universe
    {
        [JsonProperty(PropertyName = "id")]
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "primaryGroupId")]
        [JsonPropertyName("primaryGroupId")]
        public string PrimaryGroupId { get; set; }

        public bool IsPrimaryGroup(string groupId) => groupId == this.PrimaryGroupId;

        /// <summary>
        /// The trailing slash matters, because without it resolving a relative path would replace
        /// the group segment instead of appending to it.
        /// </summary>
        public Uri GetBaseUri(IPlatformProfile platform) => new Uri(platform.RecordScheme + ":///" + this.PrimaryGroupId + "/");
        public Uri GetBaseInventoryUri(IPlatformProfile platform) => new Uri(this.GetBaseUri(platform), "Inventory/");
        public Uri GetSpawnObjectUri(string itemPath, IPlatformProfile platform) => new Uri(this.GetBaseInventoryUri(platform), "SpawnObjects/" + itemPath);

        public Uri GetRecordAtPath(string recordPath, IPlatformProfile platform) => new Uri(this.GetBaseUri(platform), recordPath);
    }
}
