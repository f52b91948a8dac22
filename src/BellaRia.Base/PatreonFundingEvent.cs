/*
 * Funding event from Patreon. It adds the event id, payment time, patron and tier ids, and the
 * tier price as a whole number of cents held apart from the inherited decimal Amount.
 */
using System;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class PatreonFundingEvent : FundingEvent
{
	[JsonProperty(PropertyName = "id")]
	[JsonPropertyName("id")]
	public string Id { get; set; } = null;

	[JsonProperty(PropertyName = "paymentTime")]
	[JsonPropertyName("paymentTime")]
	public DateTime PaymentTime { get; set; }

	[JsonProperty(PropertyName = "tierAmountCents")]
	[JsonPropertyName("tierAmountCents")]
	public int TierAmountCents { get; set; }

	[JsonProperty(PropertyName = "patronId")]
	[JsonPropertyName("patronId")]
	public string PatronId { get; set; } = null;

	[JsonProperty(PropertyName = "tierId")]
	[JsonPropertyName("tierId")]
	public string TierId { get; set; } = null;
}
