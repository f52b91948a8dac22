/*
 * One session a user is in, as listed in their UserStatus. The session id itself is not sent:
 * SessionHash lets a receiver that already knows the session (from its SessionInfo) recognise it,
 * and BroadcastKey is the hub key on which the session's updates are broadcast.
 */
using MessagePack;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

[MessagePackObject(true)]
public class UserSessionMetadata
{
    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 text "{lower-case session id}:{UserSessionId of the
    /// status that lists this entry}". UserStatus.IsMatchingSession compares against it.
    /// </summary>
    [JsonProperty(PropertyName = "sessionHash")]
    [JsonPropertyName("sessionHash")]
    public string SessionHash { get; set; }

    [JsonProperty(PropertyName = "broadcastKey")]
    [JsonPropertyName("broadcastKey")]
    public string BroadcastKey { get; set; }
}
