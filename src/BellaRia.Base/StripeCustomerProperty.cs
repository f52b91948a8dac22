/*
 * Links a Stripe customer id to an owner id with a live-mode flag. IsLive defaults to true in both
 * serializers: Newtonsoft populates the DefaultValue, and System.Text.Json keeps the initializer.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class StripeCustomerProperty
{
	[JsonProperty(PropertyName = "customerId")]
	[JsonPropertyName("customerId")]
	public string CustomerId { get; set; }

	[JsonProperty(PropertyName = "ownerId")]
	[JsonPropertyName("ownerId")]
	public string OwnerId { get; set; }

	[JsonProperty(PropertyName = "isLive", DefaultValueHandling = DefaultValueHandling.Populate)]
	[DefaultValue(true)]
	[JsonPropertyName("isLive")]
	public bool IsLive { get; set; } = true;
}
