/*
 * Names one session to join by URL or session id, with LAN, headless and universe filters.
 * AutoFocus and WaitForLogin default to true, and Processed is a runtime flag that neither JSON
 * library writes or reads.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class SessionJoinParameters
{
    [JsonPropertyName("url")]
    [JsonProperty(PropertyName = "url")]
    public System.Uri URL { get; set; }

    [JsonPropertyName("sessionId")]
    [JsonProperty(PropertyName = "sessionId")]
    public string SessionID { get; set; }
    
    [JsonPropertyName("lanOnly")]
    [JsonProperty(PropertyName = "lanOnly")]
    public bool LanOnly { get; set; }
    
    [JsonPropertyName("headlessOnly")]
    [JsonProperty(PropertyName = "headlessOnly")]
    public bool HeadlessOnly { get; set; }

    /// <summary>
    /// When joining a session with a custom world, specify the unique universe ID of the custom world 
    /// to prevent joining other worlds that may replace that custom world over time
    /// </summary>
    [JsonPropertyName("onlyUniverseId")]
    [JsonProperty(PropertyName = "onlyUniverseId")]
    public string OnlyUniverseID { get; set; }

    [JsonProperty(PropertyName = "autoFocus")]
    [JsonPropertyName("autoFocus")]
    public bool AutoFocus { get; set; } = true;

    [JsonProperty(PropertyName = "waitForLogin")]
    [System.Text.Json.Serialization.JsonPropertyName("waitForLogin")]
    public bool WaitForLogin { get; set; } = true;

    /// <summary>
    /// Because it is ignored, a freshly loaded entry always starts with Processed false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    [Newtonsoft.Json.JsonIgnore]
    public bool Processed { get; set; }

    public override string ToString()
    {
        // Leaves out AutoFocus, WaitForLogin and Processed.
        return $"URL: {URL}, SessionID: {SessionID}, LAN Only: {LanOnly}, Headless Only: {HeadlessOnly}, OnlyUniverseID: {OnlyUniverseID}";
    }
}
