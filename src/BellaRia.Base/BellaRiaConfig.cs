/*
 * The JSON config of one cloud: where its API and hub are, how to reach them (proxy, gzip, client
 * access key), and what the managers are built with.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class BellaRiaConfig
{
	[JsonProperty("apiEndpoint")]
	[JsonPropertyName("apiEndpoint")]
	public string ApiEndpoint { get; set; }

	[JsonProperty("signalREndpoint")]
	[JsonPropertyName("signalREndpoint")]
	public string SignalREndpoint { get; set; }

	[JsonProperty("saml2Endpoint")]
	[JsonPropertyName("saml2Endpoint")]
	public string Saml2Endpoint { get; set; }

	[JsonProperty("serverStatusEndpoint")]
	[JsonPropertyName("serverStatusEndpoint")]
	public string ServerStatusEndpoint { get; set; }

	[JsonProperty("contactPath")]
	[JsonPropertyName("contactPath")]
	public string ContactPath { get; set; } = "contacts";

	[JsonProperty("useLegacyLogin")]
	[JsonPropertyName("useLegacyLogin")]
	public bool UseLegacyLogin { get; set; }

	[JsonProperty("universeId")]
	[JsonPropertyName("universeId")]
	public string UniverseId { get; set; }

	[JsonProperty("secretClientAccessKey")]
	[JsonPropertyName("secretClientAccessKey")]
	public string SecretClientAccessKey { get; set; }

	[JsonProperty("proxy")]
	[JsonPropertyName("proxy")]
	public ProxyConfig ProxyConfig { get; set; }

	[JsonProperty("gzip")]
	[JsonPropertyName("gzip")]
	public bool GZip { get; set; }

	/// <summary>Where the cloud's assets are stored and served from (tags "cloudflare", "azure").</summary>
	[JsonProperty("assets")]
	[JsonPropertyName("assets")]
	public AssetInterface Assets { get; set; }

	[JsonProperty("networkNodes")]
	[JsonPropertyName("networkNodes")]
	public INetworkNodeManager NetworkNodes { get; set; }

	public static BellaRiaConfig Load(string path)
	{
		return System.Text.Json.JsonSerializer.Deserialize<BellaRiaConfig>(File.ReadAllText(path));
	}
}
