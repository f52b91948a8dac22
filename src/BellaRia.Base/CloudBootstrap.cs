/*
 * Carries the accounts used when the cloud is set up: an admin registration, password logins for
 * several service accounts, and a test account name, login and count. It holds data only, and each
 * property maps to the same camelCase key in both JSON libraries.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class CloudBootstrap
{
    [JsonPropertyName("adminUser")]
    [JsonProperty(PropertyName = "adminUser")]
    public RegistrationRequest AdminUser { get; set; }

    [JsonPropertyName("appBotLogin")]
    [JsonProperty(PropertyName = "appBotLogin")]
    public PasswordLogin AppBotAccountLogin { get; set; }

    [JsonPropertyName("devBotLogin")]
    [JsonProperty(PropertyName = "devBotLogin")]
    public PasswordLogin DevBotAccountLogin { get; set; }

    [JsonPropertyName("computeLogin")]
    [JsonProperty(PropertyName = "computeLogin")]
    public PasswordLogin ComputeAccountLogin { get; set; }

    [JsonPropertyName("networkLogin")]
    [JsonProperty(PropertyName = "networkLogin")]
    public PasswordLogin NetworkAccountLogin { get; set; }

    [JsonPropertyName("testAccountName")]
    [JsonProperty(PropertyName = "testAccountName")]
    public string TestAccountName { get; set; }
    
    [JsonPropertyName("testAccountLogin")]
    [JsonProperty(PropertyName = "testAccountLogin")]
    public PasswordLogin TestAccountLogin { get; set; }
    
    /// <summary>
    /// Defaults to 0 when absent.
    /// </summary>
    [JsonPropertyName("testAccountCount")]
    [JsonProperty(PropertyName = "testAccountCount")]
    public int TestAccountCount { get; set; }
}
