/*
 * Ties a build configuration ID and its owner to a standalone app configuration and an optional
 * splash screen asset signature. Required members start as null! and stay null until
 * deserialization or the caller fills them.
 */
using Elements.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace BellaRia.Base
{
    public class AppBuildConfiguration
    {
        /// <summary>
        /// ConfigId and OwnerId are plain strings with no format check here.
        /// BuildChannel.ExtractConfigId yields an owner and config pair of the same shape from one
        /// colon-separated string.
        /// </summary>
        [JsonProperty(PropertyName = "configId")]
        [System.Text.Json.Serialization.JsonPropertyName("configId")]
        public string ConfigId { get; set; } = null!;
        [JsonProperty(PropertyName = "ownerId")]
        [System.Text.Json.Serialization.JsonPropertyName("ownerId")]
        public string OwnerId { get; set; } = null!;
        
        /// <summary>
        /// Standalone app configuration
        /// </summary>
        [JsonProperty(PropertyName = "appConfiguration")]
        [System.Text.Json.Serialization.JsonPropertyName("appConfiguration")]
        public AppConfig AppConfiguration { get; set; } = null!;
        
        /// <summary>
        /// Signature of the splashscreen to display when loading this build (Optional)
        /// </summary>
        [JsonProperty(PropertyName = "splashScreenSignature")]
        [System.Text.Json.Serialization.JsonPropertyName("splashScreenSignature")]
        public string? SplashScreenSignature { get; set; }
    }
}
