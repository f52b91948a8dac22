/*
 * What the service reports about a stored asset: its size in bytes.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class AssetInfo
{
    [JsonProperty(PropertyName = "bytes")]
    [JsonPropertyName("bytes")]
    public long Bytes { get; set; }
}
