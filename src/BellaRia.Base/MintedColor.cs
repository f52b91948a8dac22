/*
 * Stores a colour owned by a user, with the time it was recorded and a set of strings under
 * counterMints. It is serialized by both Newtonsoft.Json and System.Text.Json under the same
 * camel-case names.
 */
using Elements.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BellaRia.Base
{
    /// <summary>
    /// Because of opt-in mode, Newtonsoft writes only the properties marked JsonProperty, so the
    /// computed IsValid is never serialized by either library.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MintedColor
    {
        /// <summary>
        /// True only when the alpha channel is at its maximum of 255, so any colour that is partly
        /// transparent is rejected.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsValid => Color.a == 255;

        [JsonProperty(PropertyName = "ownerUserId")]
        [System.Text.Json.Serialization.JsonPropertyName("ownerUserId")]
        public string OwnerUserId { get; set; }

        [JsonProperty(PropertyName = "color")]
        [System.Text.Json.Serialization.JsonPropertyName("color")]
        public color32 Color { get; set; }

        [JsonProperty(PropertyName = "timestamp")]
        [System.Text.Json.Serialization.JsonPropertyName("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty(PropertyName = "counterMints")]
        [System.Text.Json.Serialization.JsonPropertyName("counterMints")]
        public HashSet<string> CounterMints { get; set; }
    }
}
