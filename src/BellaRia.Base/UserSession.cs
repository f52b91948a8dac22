/*
 * An authenticated session of a user: the token the client presents, whether the token is bound to
 * the machine, whether it should outlive the app, how it was obtained and where to log out of an
 * external identity provider.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class UserSession
{
    [JsonProperty(PropertyName = "userId")]
    [JsonPropertyName("userId")]
    public string UserId { get; set; }

    [JsonProperty(PropertyName = "sessionToken")]
    [JsonPropertyName("sessionToken")]
    public string SessionToken { get; set; }

    /// <summary>
    /// When true, the token must be hashed with the machine's secret id before it is sent.
    /// </summary>
    [JsonProperty(PropertyName = "isMachineBound")]
    [JsonPropertyName("isMachineBound")]
    public bool IsMachineBound { get; set; }

    [JsonProperty(PropertyName = "rememberMe")]
    [JsonPropertyName("rememberMe")]
    public bool RememberMe { get; set; }

    [JsonProperty(PropertyName = "originalLoginType")]
    [JsonPropertyName("originalLoginType")]
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    public SessionLoginType OriginalLoginType { get; set; }

    [JsonProperty(PropertyName = "logoutUrl")]
    [JsonPropertyName("logoutUrl")]
    public string LogoutUrl { get; set; }

    /// <summary>
    /// When true, logging out means opening LogoutUrl on this machine rather than deleting the
    /// session through the API.
    /// </summary>
    [JsonProperty(PropertyName = "logoutUrlClientSide")]
    [JsonPropertyName("logoutUrlClientSide")]
    public bool LogoutUrlClientSide { get; set; }
}
