/*
 * Describes one live session: its id, the host's user and session ids, two user counts, an access
 * level, a hidden flag and the URLs it can be reached at. The access level is written as its enum
 * name by both JSON libraries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class CloudSessionMetadata
{
    [JsonPropertyName("sessionId")]
    [JsonProperty(PropertyName = "sessionId")]
    public string SessionId { get; set; }
    
    [JsonPropertyName("hostUserId")]
    [JsonProperty(PropertyName = "hostUserId")]
    public string HostUserId { get; set; }
    
    /// <summary>
    /// Kept separate from ActiveUsers; both default to 0 when absent.
    /// </summary>
    [JsonPropertyName("joinedUsers")]
    [JsonProperty(PropertyName = "joinedUsers")]
    public int JoinedUsers { get; set; }
    
    [JsonPropertyName("activeUsers")]
    [JsonProperty(PropertyName = "activeUsers")]
    public int ActiveUsers { get; set; }
    
    /// <summary>
    /// A second host identifier, distinct from HostUserId.
    /// </summary>
    [JsonPropertyName("hostUserSessionId")]
    [JsonProperty(PropertyName = "hostUserSessionId")]
    public string HostUserSessionId { get; set; }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("accessLevel")]
    [JsonProperty(PropertyName = "accessLevel")]
    public SessionAccessLevel AccessLevel { get; set; }
    
    [JsonPropertyName("sessionHidden")]
    [JsonProperty(PropertyName = "sessionHidden")]
    public bool SessionHidden { get; set; }
    
    /// <summary>
    /// Null, not empty, when the key is missing.
    /// </summary>
    [JsonPropertyName("sessionURLs")]
    [JsonProperty(PropertyName = "sessionURLs")]
    public List<string> SessionURLs { get; set; }
}
