/*
 * A user account as the service returns it: id, username, e-mail and public profile. It also
 * decides whether a date of birth is acceptable for a new account.
 */
using Newtonsoft.Json;
using System;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class User
{
    private const int MIN_AGE_YEARS = 13;
    private const int MAX_AGE_YEARS = 130;

    [JsonProperty(PropertyName = "id")]
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonProperty(PropertyName = "username")]
    [JsonPropertyName("username")]
    public string Username { get; set; }

    [JsonProperty(PropertyName = "email")]
    [JsonPropertyName("email")]
    public string Email { get; set; }

    [JsonProperty(PropertyName = "profile")]
    [JsonPropertyName("profile")]
    public UserProfile Profile { get; set; }

    /// <summary>
    /// Valid when the person is at least 13 years old today (UTC) and the date is no more than 130
    /// years back. Only the calendar date counts, so someone born on this day 13 years ago passes.
    /// </summary>
    public static bool IsDateOfBirthValid(DateTimeOffset dateOfBirth)
    {
        var today = DateTimeOffset.UtcNow.UtcDateTime.Date;
        var birthDate = dateOfBirth.Date;

        if (birthDate > today.AddYears(-MIN_AGE_YEARS))
            return false;

        if (birthDate < today.AddYears(-MAX_AGE_YEARS))
            return false;

        return true;
    }
}
