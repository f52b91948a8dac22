/*
 * Holds a user's public profile and checks it against fixed limits. ValidateAndNormalizePronouns
 * trims and screens a pronoun string and reports an error message through its out parameter.
 * IsValid uses that check, a cap on displayed badges, and a rule that the icon URL scheme must
 * match the platform's DBScheme. The same property names serve both JSON libraries and
 * MessagePack.
 */
using Elements.Core;
using MessagePack;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BellaRia.Base;

[JsonObject(MemberSerialization.OptIn)]
[MessagePackObject(true)]
public class UserProfile
{
    /// <summary>
    /// Letters and digits are always allowed, so this set lists only the extra punctuation and
    /// whitespace accepted in pronouns.
    /// </summary>
    public static readonly HashSet<char> AllowedCharacters = new HashSet<char>() { ' ', '\t', '\'', ',', '-', '_', '/' };

    public const string PRONOUN_FORMAT = "Pronouns must use \"<nominative> / <objective>\" formatting unless \"any\"";
    public const int MAX_DISPLAY_BADGES = 32;
    public const int MAX_PRONOUNS_LENGTH = 24;

    [JsonProperty(PropertyName = "iconUrl")]
    [System.Text.Json.Serialization.JsonPropertyName("iconUrl")]
    public string IconUrl { get; set; }

    [JsonProperty(PropertyName = "pronouns")]
    [System.Text.Json.Serialization.JsonPropertyName("pronouns")]
    public string Pronouns { get; set; }

    [JsonProperty(PropertyName = "tagline")]
    [System.Text.Json.Serialization.JsonPropertyName("tagline")]
    public string Tagline { get; set; }

    [JsonProperty(PropertyName = "description")]
    [System.Text.Json.Serialization.JsonPropertyName("description")]
    public string Description { get; set; }

    [JsonProperty(PropertyName = "displayBadges")]
    [System.Text.Json.Serialization.JsonPropertyName("displayBadges")]
    public List<EntityId> DisplayBadges { get; set; } = new List<EntityId>();

    /// <summary>
    /// A null or whitespace-only input returns null with no error, meaning no pronouns. Otherwise
    /// the input is trimmed, checked against the length cap, has its backslashes turned into
    /// slashes, and has each character screened. For example "  she\\her " becomes "she/her".
    /// Replacing backslashes does not change the length, so checking the length first is
    /// equivalent.
    /// </summary>
    public static string ValidateAndNormalizePronouns(string pronouns, out string error)
    {
        if (string.IsNullOrWhiteSpace(pronouns))
        {
            error = null;
            return null;
        }

        pronouns = pronouns.Trim();
        if (pronouns.Length > MAX_PRONOUNS_LENGTH)
        {
            error = $"Maximum length is {MAX_PRONOUNS_LENGTH}";
            return null;
        }

        // Convert backslashes to forward slashes
        pronouns = pronouns.Replace("\\", "/");

        foreach (char c in pronouns)
        {
            // char.IsLetter and char.IsDigit accept any Unicode letter or digit, not only ASCII.
            if (!char.IsLetter(c) && !char.IsDigit(c) && !AllowedCharacters.Contains(c))
            {
                error = $"Invalid character: {c}. Only letters, numbers and following symbols are allowed: {string.Join(" ", AllowedCharacters)}";
                return null;
            }
        }

        error = null;
        return pronouns;
    }

    /// <summary>
    /// A null IconUrl passes. A non-null IconUrl must parse as an absolute URI whose scheme equals
    /// platform.DBScheme, so platform must be non-null in that case. The method only reads the
    /// profile and never stores the normalized pronouns.
    /// </summary>
    public bool IsValid(IPlatformProfile platform)
    {
        if (IconUrl != null)
        {
            if (Uri.TryCreate(IconUrl, UriKind.Absolute, out Uri iconUri))
            {
                if (iconUri.Scheme != platform.DBScheme) return false;
            }
            else return false;
        }

        // When DisplayBadges is null, the ?. comparison is false, so a null list passes.
        if (DisplayBadges?.Count > MAX_DISPLAY_BADGES) return false;

        ValidateAndNormalizePronouns(Pronouns, out string pronounsError);
        if (pronounsError != null) return false;

        return true;
    }
}
