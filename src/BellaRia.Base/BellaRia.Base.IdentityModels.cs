/*
 * Describes a SAML identity provider as registered and configured through the service. Both
 * serializers use the same keys for it. Required strings and claim sets are initialized with null!
 * so nullable analysis accepts them, but they stay null until a serializer or caller fills them.
 * Code reading a freshly constructed instance must not assume they are set. The three claim sets
 * list which incoming claim IDs feed the username, email and date of birth. Because they are hash
 * sets, duplicate IDs in a payload collapse to a single entry.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base
{
    /// <summary>
    /// Identity provider info (Used when registering and configuring a SAML provider)
    /// </summary>
    public class SamlIdentityProvider
    {
        /// <summary>
        /// EntityID of the provider (will be used as this provider's unique ID)
        /// </summary>
        [JsonProperty(PropertyName = "entityId")]
        [System.Text.Json.Serialization.JsonPropertyName("entityId")]
        public string EntityId { get; set; } = null!;

        /// <summary>
        /// Metadata XML file URL of the provider. File needs to be a valid SamlMetadata xml file
        /// </summary>
        [JsonProperty(PropertyName = "metadataUrl")]
        [System.Text.Json.Serialization.JsonPropertyName("metadataUrl")]
        public string MetadataUrl { get; set; } = null!;

        /// <summary>
        /// Display name of this provider
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; } = null!;

        /// <summary>
        /// Text to display on the provider itself
        /// </summary>
        [JsonProperty(PropertyName = "description")]
        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public string? Description { get; set; }

        /// <summary>
        /// Icon URL to display on login screens
        /// </summary>
        [JsonProperty(PropertyName = "iconUrl")]
        [System.Text.Json.Serialization.JsonPropertyName("iconUrl")]
        public string? IconUrl { get; set; }

        /// <summary>
        /// Nullable and without an initializer, so an absent key deserializes to null rather than
        /// to an empty set, and readers must handle both. As with the claim sets, duplicate IDs
        /// collapse to one entry.
        /// </summary>
        [JsonProperty(PropertyName = "restrictToUniverseIds")]
        [System.Text.Json.Serialization.JsonPropertyName("restrictToUniverseIds")]
        public HashSet<string>? RestrictToUniverseIds { get; set; }

        /// <summary>
        /// Determine if birthday claims will be ignored on login with this provider
        /// </summary>
        [JsonProperty(PropertyName = "skipDateOfBirthRequirement")]
        [System.Text.Json.Serialization.JsonPropertyName("skipDateOfBirthRequirement")]
        public bool SkipDateOfBirthRequirement { get; set; }

        /// <summary>
        /// List of Claim IDs that will be mapped as Username claims
        /// </summary>
        [JsonProperty(PropertyName = "usernameClaims")]
        [System.Text.Json.Serialization.JsonPropertyName("usernameClaims")]
        public HashSet<string> UsernameClaims { get; set; } = null!;

        /// <summary>
        /// List of Claim IDs that will be mapped as Email claims
        /// </summary>
        [JsonProperty(PropertyName = "emailClaims")]
        [System.Text.Json.Serialization.JsonPropertyName("emailClaims")]
        public HashSet<string> EmailClaims { get; set; } = null!;

        /// <summary>
        /// List of Claim IDs that will be mapped as Date of Birth claims
        /// </summary>
        [JsonProperty(PropertyName = "dateOfBirthClaims")]
        [System.Text.Json.Serialization.JsonPropertyName("dateOfBirthClaims")]
        public HashSet<string> DateOfBirthClaims { get; set; } = null!;
    }
}
