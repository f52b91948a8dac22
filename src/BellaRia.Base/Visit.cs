/*
 * Serializable record of a user's visit to a URL, with a computed IsValid check that neither
 * serializer writes.
 */
using System;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base
{
    /// <summary>
    /// OptIn makes Newtonsoft.Json write only members marked JsonProperty, which leaves IsValid
    /// out; JsonIgnore does the same for System.Text.Json.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Visit
    {
        [JsonProperty("url")]
        [JsonPropertyName("url")]
        public string URL { get; set; }

        [JsonProperty("userId")]
        [JsonPropertyName("userId")]
        public string UserId { get; set; }

        [JsonProperty("recordVersion")]
        [JsonPropertyName("recordVersion")]
        public int RecordVersion { get; set; }

        [JsonProperty("duration")]
        [JsonPropertyName("duration")]
        public long Duration { get; set; }

        [JsonProperty("start")]
        [JsonPropertyName("start")]
        public DateTime Start { get; set; }

        [JsonProperty("end")]
        [JsonPropertyName("end")]
        public DateTime End { get; set; }

        [JsonProperty("referal")]
        [JsonPropertyName("referal")]
        public string Referal { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsValid
        {
            // A default Start fails the year test. Duration is compared in seconds against End
            // minus Start: a visit from 10:00:00 to 10:01:00 spans 60 seconds, so a Duration of 90
            // is invalid while 60 is valid. A blank or whitespace-only URL is invalid.
            get
            {
                if (Start.Year < 2016) return false;
                if (Start >= End) return false;
                if ((End - Start).TotalSeconds < Duration) return false;
                if (string.IsNullOrWhiteSpace(URL))
                {
                    return false;
                }

                return true;
            }
        }
    }
}
