/*
 * Carries the fields of a new-account request and tidies the user-entered text. Preprocess strips
 * zero-width spaces from the username, trims it and turns every whitespace character into a plain
 * space. It also trims the email and lowers its case. The validity properties read the current
 * field values, so they see the cleaned values only after Preprocess has run.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace BellaRia.Base;

[JsonObject(MemberSerialization.OptIn)]
public class RegistrationRequest
{
    [JsonProperty(PropertyName = "username")]
    [System.Text.Json.Serialization.JsonPropertyName("username")]
    public string Username { get; set; }
    
    [JsonProperty(PropertyName = "email")]
    [System.Text.Json.Serialization.JsonPropertyName("email")]
    public string Email { get; set; }

    [JsonProperty(PropertyName = "dateOfBirth")]
    [System.Text.Json.Serialization.JsonPropertyName("dateOfBirth")]
    public DateTimeOffset DateOfBirth { get; set; }

    [JsonProperty(PropertyName = "password")]
    [System.Text.Json.Serialization.JsonPropertyName("password")]
    public PasswordLogin Password { get; set; }

    [JsonProperty(PropertyName = "promoCode")]
    [System.Text.Json.Serialization.JsonPropertyName("promoCode")]
    public string PromoCode { get; set; }

    /// <summary>
    /// Computed on every read and marked ignored for System.Text.Json, while Newtonsoft's opt-in
    /// mode skips it because it has no JsonProperty.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmailValid => ValidationHelper.IsValidEmail(Email);

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsDateOfBirthValid => User.IsDateOfBirthValid(DateOfBirth);

    public void Preprocess()
    {
        // Cleanup
        Username = Username?.Replace("\u200B", "").Trim(); // Remove zero-width-space characters
        Email = Email?.Trim().ToLowerInvariant();

        if (Username != null)
        {
            // Replace all whitespace characters
            StringBuilder sb = new StringBuilder();
            // Each whitespace character, such as a tab, newline or no-break space, becomes one
            // space and runs are not collapsed, so "a\t\tb" becomes "a  b".
            for (int i = 0; i < Username.Length; i++)
            {
                var c = Username[i];
                if (char.IsWhiteSpace(c))
                    sb.Append(' ');
                else
                    sb.Append(c);
            }
            Username = sb.ToString();
        }
    }
}
