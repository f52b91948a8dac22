/*
 * Records when server statistics were last updated and the measured response time in milliseconds.
 */
using Newtonsoft.Json;
using System;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class ServerStatistics
{
    [JsonProperty("lastUpdate")]
    [JsonPropertyName("lastUpdate")]
    public DateTime LastUpdate { get; set; }

    [JsonProperty("responseTimeMilliseconds")]
    [JsonPropertyName("responseTimeMilliseconds")]
    public long ResponseTimeMilliseconds { get; set; }
}
