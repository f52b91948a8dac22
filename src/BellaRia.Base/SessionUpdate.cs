/*
 * The body of PUT sessions (SessionsManager.UpdateSessions): the sessions the caller hosts, as they
 * are now, and the ids of the ones it stopped hosting.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class SessionUpdate
{
    [JsonProperty(PropertyName = "hostedSessions")]
    [JsonPropertyName("hostedSessions")]
    public List<SessionInfo> HostedSessions { get; set; }

    [JsonProperty(PropertyName = "removedSessions")]
    [JsonPropertyName("removedSessions")]
    public List<string> RemovedSessions { get; set; }
}
