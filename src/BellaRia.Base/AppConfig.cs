/*
 * Client start-up configuration read with System.Text.Json only: whitelists, input dead zones,
 * universe and network preferences, proxy, transport ports, worlds and sessions to open at start,
 * and platform interface filters. Nested classes carry the proxy, input and port settings. Enums
 * are written by name, and several proxy fields have non-zero defaults.
 */
using Renderite.Shared;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class AppConfig
{
    /// <summary>
    /// The key's casing differs from the property name, and System.Text.Json matches
    /// case-sensitively by default, so the key must be spelled as here.
    /// </summary>
    [JsonPropertyName("unsafeModeWhiteList")]
    public List<string> UnsafeModeWhitelist { get; set; }

    [JsonPropertyName("inputs")]
    public InputConfig Inputs { get; set; }
    
    [JsonPropertyName("universeId")]
    public string UniverseId { get; set; }

    /// <summary>
    /// Written by name, so renaming an enum member breaks stored files while reordering members
    /// does not.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("nodePreference")]
    public NetworkNodePreference NodePreference { get; set; }
    
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("universeEntityPreference")]
    public EntityInterfacePreference UniverseEntityPreference { get; set; }
    
    [JsonPropertyName("useUniverseDash")]
    public bool UseUniverseDash { get; set; }
    
    [JsonPropertyName("universePublicDashOnly")]
    public bool UniversePublicDashOnly { get; set; }
    
    [JsonPropertyName("useUniverseHomes")]
    public bool UseUniverseHomes { get; set; }
    
    [JsonPropertyName("proxy")]
    public ProxyConfig Proxy { get; set; }

    /// <summary>
    /// Nullable so an unset value stays distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("announceLocalIPs")]
    public bool? AnnounceLocalIPs { get; set; }

    [JsonPropertyName("disableAnnounceOnLAN")]
    public bool DisableAnnounceOnLAN { get; set; }

    [JsonPropertyName("disableIntroTutorial")]
    public bool DisableIntroTutorial { get; set; }

    [JsonPropertyName("disableCloudHomeAutoLoad")]
    public bool DisableCloudHomeAutoLoad { get; set; }

    /// <summary>
    /// Both start-up lists are null when their keys are absent.
    /// </summary>
    [JsonPropertyName("autoStartWorlds")]
    public List<WorldStartupParameters> AutoStartWorlds { get; set; }
    
    [JsonPropertyName("autoJoinSessions")]
    public List<SessionJoinParameters> AutoJoinSessions { get; set; }
    
    [JsonPropertyName("noUI")]
    public bool NoUI { get; set; }

    [JsonPropertyName("disableDesktop")]
    public bool DisableDesktop { get; set; }

    [JsonPropertyName("availableLoginMethods")]
    public List<LoginMethods> AvailableLoginMethods { get; set; }
    
    [JsonPropertyName("pathWhitelist")]
    public List<string> PathWhitelist { get; set; }

    [JsonPropertyName("lnlConfig")]
    public LNLConfig LNLConfig { get; set; }
    
    [JsonPropertyName("quicConfig")]
    public QUICConfig QUICConfig { get; set; }
    
    [JsonPropertyName("forceStartMicrophoneMuted")]
    public bool ForceStartMicrophoneMuted { get; set; }

    [JsonPropertyName("disableProtocolRegistration")]
    public bool DisableProtocolRegistration { get; set; }

    [JsonPropertyName("disablePlatformInterfaces")]
    public bool DisablePlatformInterfaces { get; set; }

    [JsonPropertyName("disallowedPlatformInterfaces")]
    public List<string> DisallowedPlatformInterfaces { get; set; }
    
    [JsonPropertyName("allowedPlatformInterfaces")]
    public List<string> AllowedPlatformInterfaces { get; set; }

    /// <summary>
    /// Defaults to a fixed schema reference, so every serialized config carries a $schema key.
    /// </summary>
    [JsonPropertyName("$schema")]
    public string Schema { get; set; } = "https://schemas.example/JSONSchemas/main/schemas/AppConfig.schema.json";
}

public class InputConfig
{
    /// <summary>
    /// Floats default to 0 when absent.
    /// </summary>
    [JsonPropertyName("triggerDeadZone")]
    public float TriggerDeadzone { get; set;}
    
    [JsonPropertyName("axisDeadZone")]
    public float AxisDeadzone { get; set;}
}

public class LNLConfig
{
    [JsonPropertyName("ports")]
    public PortRange Ports { get; set;}
}
/// <summary>
/// Proxy settings; the two computed members are JsonIgnore, so they are neither written nor read.
/// </summary>
public class ProxyConfig
{
    [JsonPropertyName("autoDetect")]
    public bool AutoDetect { get; set; }

    [JsonPropertyName("address")]
    [JsonConverter(typeof(JsonUriConverter))]
    public System.Uri Address { get; set; }

    [JsonPropertyName("credentialStore")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CredentialType CredentialStore { get; set; } = CredentialType.DefaultSystemCache;

    [JsonIgnore]
    public bool IsValid => Address != null;

    [JsonPropertyName("localBypass")]
    public bool LocalBypass { get; set; } = true;

    [JsonPropertyName("bypassDomains")]
    public List<string> BypassDomains { get; set; } = new();

    [JsonPropertyName("required")]
    public bool Required { get; set; }

    [JsonIgnore]
    public bool ShouldUseAutoDetect => AutoDetect;

    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;

    [JsonPropertyName("test")]
    public bool Test { get; set; } = true;

    public enum CredentialType
    {
        DefaultSystemCache,
        NetworkCache,
        Kerberos,
        UsernamePassword,
        DefaultCredentials = DefaultSystemCache,
        DefaultNetworkCredentials = NetworkCache,
    }
}
public class QUICConfig
{
    [JsonPropertyName("ports")]
    public PortRange Ports { get; set;}
    
    [JsonPropertyName("publicIP")]
    public string PublicIP { get; set;}
}
