/*
 * The body of a login: which account (by user id, e-mail or username; only one is set), how the
 * user proves it (a LoginAuthentication such as a password or a session token) and the machine the
 * session is for.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class LoginCredentials
{
    [JsonProperty(PropertyName = "ownerId", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("ownerId")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string OwnerId { get; set; }

    [JsonProperty(PropertyName = "email", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("email")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Email { get; set; }

    [JsonProperty(PropertyName = "username", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("username")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Username { get; set; }

    [JsonProperty(PropertyName = "authentication")]
    [JsonPropertyName("authentication")]
    public LoginAuthentication Authentication { get; set; }

    [JsonProperty(PropertyName = "secretMachineId")]
    [JsonPropertyName("secretMachineId")]
    public string SecretMachineId { get; set; }

    [JsonProperty(PropertyName = "rememberMe")]
    [JsonPropertyName("rememberMe")]
    public bool RememberMe { get; set; }

    [JsonProperty(PropertyName = "machineBound")]
    [JsonPropertyName("machineBound")]
    public bool MachineBound { get; set; }

    /// <summary>
    /// Reads the credential the way the legacy login does: a value starting with "U-" is a user
    /// id, a valid e-mail address is an e-mail, anything else is a username.
    /// </summary>
    public static LoginCredentials FromCredentialAuto(string credential, LoginAuthentication authentication)
    {
        var credentials = new LoginCredentials { Authentication = authentication };

        if (credential != null && credential.StartsWith("U-"))
            credentials.OwnerId = credential;
        else if (ValidationHelper.IsValidEmail(credential))
            credentials.Email = credential;
        else
            credentials.Username = credential;

        return credentials;
    }
}
