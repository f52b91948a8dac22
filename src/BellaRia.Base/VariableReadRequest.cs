/*
 * Request and result shapes for reading cloud variables, with each property named the same for
 * Newtonsoft.Json and System.Text.Json.
 */
using System;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base
{
    public class VariableReadRequest : IEquatable<VariableReadRequest>
    {
        public const int MAX_BATCH_SIZE = 32; 

        [JsonProperty("ownerId")]
        [JsonPropertyName("ownerId")]
        public string OwnerId { get; set; }

        [JsonProperty("path")]
        [JsonPropertyName("path")]
        public string Path { get; set; }

        /// <summary>
        /// Two requests are equal when both OwnerId and Path match by ordinal string equality; null
        /// strings match each other.
        /// </summary>
        public bool Equals(VariableReadRequest other)
        {
            return other != null && OwnerId == other.OwnerId && Path == other.Path;
        }
    }

    public class VariableReadResult<V, D>
    {
        [JsonProperty("variable")]
        [JsonPropertyName("variable")]
        public V Variable { get; set; }

        [JsonProperty("definition")]
        [JsonPropertyName("definition")]
        public D Definition { get; set; }
    }
}
