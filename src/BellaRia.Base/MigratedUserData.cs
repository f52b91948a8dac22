/*
 * Holds one user's account data as carried over by a migration: identity, storage quota and usage
 * in bytes, registration time and legacy supporter data. It uses the same JSON names under
 * Newtonsoft and System.Text.Json and contains no logic. Because no null handling is set, null
 * members are written out as JSON null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BellaRia.Base
{
    public class MigratedUserData
    {
        [JsonProperty(PropertyName = "username")]
        [JsonPropertyName("username")]
        public string Username { get; set; }

        [JsonProperty(PropertyName = "email")]
        [JsonPropertyName("email")]
        public string Email { get; set; }

        [JsonProperty(PropertyName = "userId")]
        [JsonPropertyName("userId")]
        public string UserId { get; set; }

        [JsonProperty(PropertyName = "quotaBytes")]
        [JsonPropertyName("quotaBytes")]
        public long QuotaBytes { get; set; }

        [JsonProperty(PropertyName = "usedBytes")]
        [JsonPropertyName("usedBytes")]
        public long UsedBytes { get; set; }

        /// <summary>
        /// Holds one byte count per string key. Nothing in this class checks that the entries add
        /// up to QuotaBytes or that UsedBytes stays within it.
        /// </summary>
        [JsonProperty(PropertyName = "quotaBytesSources")]
        [JsonPropertyName("quotaBytesSources")]
        public Dictionary<string, long>? QuotaBytesSources { get; set; }

        [JsonProperty(PropertyName = "registrationDate")]
        [JsonPropertyName("registrationDate")]
        public DateTime RegistrationDate { get; set; }

        [JsonProperty(PropertyName = "patreonData")]
        [JsonPropertyName("patreonData")]
        public LegacyUserPatreonData PatreonData { get; set; }

    }
}
