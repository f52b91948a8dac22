/*
 * Carries the request that starts a migration: where the source cloud is, the login credentials,
 * TOTP one-time code, session and identifiers for signing into it, and the migration settings.
 * Each property has the same name for Newtonsoft.Json and System.Text.Json.
 */
using Newtonsoft.Json;

namespace BellaRia.Base
{
	public class MigrationInitialization
	{
		[JsonProperty(PropertyName = "sourceCloudConfig")]
        [System.Text.Json.Serialization.JsonPropertyName("sourceCloudConfig")]
        public BellaRiaConfig SourceCloudConfig
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "sourceLogin")]
        [System.Text.Json.Serialization.JsonPropertyName("sourceLogin")]
        public LoginCredentials SourceLogin
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "sourceTOTP")]
        [System.Text.Json.Serialization.JsonPropertyName("sourceTOTP")]
        public string SourceTOTP
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "sourceSession")]
        [System.Text.Json.Serialization.JsonPropertyName("sourceSession")]
        public UserSession SourceSession
		{
			get;
			set;
		}
		
		[JsonProperty(PropertyName = "sourceUID")]
        [System.Text.Json.Serialization.JsonPropertyName("sourceUID")]
        public string SourceUID
		{
			get;
			set;
		}
		[JsonProperty(PropertyName = "sourceSecretMachineID")]
        [System.Text.Json.Serialization.JsonPropertyName("sourceSecretMachineID")]
        public string SourceSecretMachineID 
		{
			get;
			set;
		}

		/// <summary>
		/// Has no default, unlike AccountMigrationTask.Config, so it stays null when the JSON omits
		/// it.
		/// </summary>
		[JsonProperty(PropertyName = "config")]
        [System.Text.Json.Serialization.JsonPropertyName("config")]
        public AccountMigrationConfig Config
		{
			get;
			set;
		}
	}
}
