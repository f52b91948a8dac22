/*
 * Pairs a discordId string with an ownerId string, serialized under those camelCase keys by both
 * Newtonsoft.Json and System.Text.Json.
 */
using Newtonsoft.Json;

namespace BellaRia.Base
{
    public class DiscordIdentity
    {
        [JsonProperty(PropertyName = "discordId")]
        [System.Text.Json.Serialization.JsonPropertyName("discordId")]
        public string DiscordId { get; set; }

        [JsonProperty(PropertyName = "ownerId")]
        [System.Text.Json.Serialization.JsonPropertyName("ownerId")]
        public string OwnerId { get; set; }
    }
}
