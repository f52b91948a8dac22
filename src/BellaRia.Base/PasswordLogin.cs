/*
 * Carries a password credential. Login only needs a non-empty password, while registration applies
 * CryptoHelper.IsValidPassword, so one password can pass for login yet fail for registration.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;
using Elements.Core;

namespace BellaRia.Base;

public class PasswordLogin : LoginAuthentication
{
    [System.Text.Json.Serialization.JsonIgnore]
    public override bool IsValidForRegistration => CryptoHelper.IsValidPassword(this.Password);

    [System.Text.Json.Serialization.JsonIgnore]
    public override bool IsValidForLogin => !string.IsNullOrEmpty(Password);

    [JsonProperty(PropertyName = "password", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("password")]
    public string Password { get; set; }

    /// <summary>
    /// Only System.Text.Json gets an explicit name here; Newtonsoft uses the property's own name.
    /// </summary>
    [JsonPropertyName("recoveryCode")]
    public string RecoveryCode { get; set; }

    public PasswordLogin()
    {
    }

    public PasswordLogin(string password)
    {
        this.Password = password;
    }
}
