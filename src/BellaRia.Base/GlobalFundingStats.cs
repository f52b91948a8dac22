/*
 * Snapshot of funding statistics holding a last-updated time, an aggregate, and separate Patreon
 * and Stripe breakdowns. Each breakdown starts as an empty ServiceFundingStats, so a freshly
 * constructed snapshot has no null sections.
 */
using System;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class GlobalFundingStats
{
	[JsonProperty(PropertyName = "lastUpdated")]
	[JsonPropertyName("lastUpdated")]
	public DateTime LastUpdated { get; set; }

	[JsonProperty(PropertyName = "aggregate")]
	[JsonPropertyName("aggregate")]
	public ServiceFundingStats Aggregate { get; set; } = new ServiceFundingStats();

	[JsonProperty(PropertyName = "patreon")]
	[JsonPropertyName("patreon")]
	public ServiceFundingStats Patreon { get; set; } = new ServiceFundingStats();

	[JsonProperty(PropertyName = "stripe")]
	[JsonPropertyName("stripe")]
	public ServiceFundingStats Stripe { get; set; } = new ServiceFundingStats();
}
