/*
 * Carries a path string and a content string as one JSON object under the keys "path" and
 * "content", readable by either Newtonsoft.Json or System.Text.Json.
 */
using Newtonsoft.Json;

namespace BellaRia.Base
{
    public class ConfigFileData
    {
        [JsonProperty(PropertyName = "path")]
        [System.Text.Json.Serialization.JsonPropertyName("path")]
        public string Path { get; set; }

        [JsonProperty(PropertyName = "content")]
        [System.Text.Json.Serialization.JsonPropertyName("content")]
        public string Content { get; set; }
	}
}
