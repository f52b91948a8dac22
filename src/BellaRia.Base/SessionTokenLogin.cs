/*
 * Carries a session token. Login needs a token with at least one non-whitespace character, which
 * is stricter than PasswordLogin's non-empty check, and registration is always refused.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class SessionTokenLogin : LoginAuthentication
{
    public override bool IsValidForLogin => !string.IsNullOrWhiteSpace(SessionToken);
    public override bool IsValidForRegistration => false;


    [JsonProperty(PropertyName = "sessionToken", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("sessionToken")]
    public string SessionToken { get; set; }

    public SessionTokenLogin()
    {
    }

    public SessionTokenLogin(string sessionToken)
    {
        this.SessionToken = sessionToken;
    }
}
