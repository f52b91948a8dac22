/*
 * A user in a session, as listed in SessionInfo.SessionUsers: who it is and whether they are
 * present (at their device) right now.
 */
using MessagePack;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

[MessagePackObject(true)]
public class SessionUser
{
    [JsonProperty(PropertyName = "userID")]
    [JsonPropertyName("userID")]
    public string UserID { get; set; }

    [JsonProperty(PropertyName = "isPresent")]
    [JsonPropertyName("isPresent")]
    public bool IsPresent { get; set; }
}
