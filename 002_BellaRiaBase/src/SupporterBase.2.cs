/*
 * Abstract base holding the identity fields common to supporter records: support source, username,
 * icon URL and user id. Each is nullable and has the same JSON name in both serializers.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

public abstract class SupporterBase
{
	[JsonProperty(PropertyName = "supportSource")]
	[JsonPropertyName("supportSource")]
	public string? SupportSource { get; set; } = null;

	[JsonProperty(PropertyName = "username")]
	[JsonPropertyName("username")]
	public string? Username { get; set; } = null;

	[JsonProperty(PropertyName = "iconUrl")]
	[JsonPropertyName("iconUrl")]
	public string? IconURL { get; set; } = null;

	[JsonProperty(PropertyName = "userId")]
	[JsonPropertyName("userId")]
	public string? UserId { get; set; } = null;
}
