/*
 * One uploaded part of a chunked asset upload: its zero-based index and the key (ETag) the storage
 * returned for it.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class AssetChunk
{
    [JsonProperty(PropertyName = "index")]
    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonProperty(PropertyName = "key")]
    [JsonPropertyName("key")]
    public string Key { get; set; }
}
