using Newtonsoft.Json;
using MessagePack;
using System;
using System.Text.Json.Serialization;

namespace BellaRia.Base
{
    // Data structure containing information for supporters
    [JsonObject(MemberSerialization.OptIn)]
    public class LegacyPatreonSnapshot
    {
        // Cumulated value of past months including all adjustments like chargebacks
        [JsonProperty(PropertyName = "totalCents")]
        [JsonPropertyName("totalCents")]
        public int TotalCents { get; set; }

        // Original cent amount relative to the value returned by Patreon (not including refunds, etc.)
        [JsonProperty(PropertyName = "patreonRawCents")]
        [JsonPropertyName("patreonRawCents")]
        public int PatreonRawCents { get; set; }

        // Change between this and last month
        [JsonProperty(PropertyName = "deltaCents")]
        [JsonPropertyName("deltaCents")]
        public int DeltaCents { get; set; }

        // Amount currently pledged on Patreon
        [JsonProperty(PropertyName = "pledgeCents")]
        [JsonPropertyName("pledgeCents")]
        public int PledgeCents { get; set; }

        // E-mail the supporter is using on Patreon
        [JsonProperty(PropertyName = "email")]
        [JsonPropertyName("email")]
        public string Email { get; set; }

        // The moment in which this was recorded
        [JsonProperty(PropertyName = "timestamp")]
        [JsonPropertyName("timestamp")]
        public DateTime Timestamp { get; set; }
    }
}
