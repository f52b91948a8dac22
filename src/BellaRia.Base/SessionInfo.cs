/*
 * A live session as it is listed and broadcast: its id, name, universe, parent sessions, the world it
 * runs, the users in it and when it was last updated. A session that has not been updated for
 * five minutes counts as expired. LAN data is only present on sessions found on the local network;
 * CopyLAN_Data carries it over to a newer copy that came from the cloud.
 */
using MessagePack;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

[MessagePackObject(true)]
public class SessionInfo
{
    private static readonly TimeSpan SESSION_TIMEOUT = TimeSpan.FromMinutes(5);

    [JsonProperty(PropertyName = "sessionId")]
    [JsonPropertyName("sessionId")]
    public string SessionId { get; set; }

    [JsonProperty(PropertyName = "name")]
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonProperty(PropertyName = "universeId")]
    [JsonPropertyName("universeId")]
    public string UniverseId { get; set; }

    [JsonProperty(PropertyName = "parentSessionIds")]
    [JsonPropertyName("parentSessionIds")]
    public List<string> ParentSessionIds { get; set; }

    [JsonProperty(PropertyName = "actualCorrespondingWorldId")]
    [JsonPropertyName("actualCorrespondingWorldId")]
    public RecordId ActualCorrespondingWorldId { get; set; }

    [JsonProperty(PropertyName = "sessionUsers")]
    [JsonPropertyName("sessionUsers")]
    public List<SessionUser> SessionUsers { get; set; }

    [JsonProperty(PropertyName = "lastUpdate")]
    [JsonPropertyName("lastUpdate")]
    public DateTime LastUpdate { get; set; }

    /// <summary>
    /// The address the session is reached at on the local network; null when it was not found
    /// there.
    /// </summary>
    [JsonProperty(PropertyName = "lanUrl", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("lanUrl")]
    public string LAN_URL { get; set; }

    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    [IgnoreMember]
    public bool IsOnLAN => !string.IsNullOrEmpty(LAN_URL);

    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    [IgnoreMember]
    public bool IsExpired => IsTimestampExpired(LastUpdate);

    [SerializationConstructor]
    public SessionInfo()
    {
    }

    public SessionInfo(string sessionId)
    {
        SessionId = sessionId;
    }

    /// <summary>
    /// True when the timestamp is more than five minutes old. A local-time value is converted to
    /// UTC first; any other value is taken as UTC.
    /// </summary>
    public static bool IsTimestampExpired(DateTime timestamp)
    {
        if (timestamp.Kind == DateTimeKind.Local)
            timestamp = timestamp.ToUniversalTime();

        return DateTime.UtcNow - timestamp > SESSION_TIMEOUT;
    }

    public void CopyLAN_Data(SessionInfo other)
    {
        LAN_URL = other.LAN_URL;
    }
}
