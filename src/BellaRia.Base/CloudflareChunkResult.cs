/*
 * The answer to the upload of one chunk to Cloudflare-backed storage: the ETag of the stored part.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class CloudflareChunkResult
{
    [JsonProperty(PropertyName = "etag")]
    [JsonPropertyName("etag")]
    public string ETag { get; set; }
}
