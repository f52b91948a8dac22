/*
 * Funding event from Stripe, carrying customer, subscription, invoice, tier and event ids plus a
 * live-mode flag. Unlike StripeCustomerProperty, IsLive here has no default, so an event missing
 * that field reads as false.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class StripeFundingEvent : FundingEvent
{
	[JsonProperty("customerId")]
	[JsonPropertyName("customerId")]
	public string CustomerId { get; set; }

	[JsonProperty("subscriptionId")]
	[JsonPropertyName("subscriptionId")]
	public string SubscriptionId { get; set; }

	[JsonProperty("invoiceId")]
	[JsonPropertyName("invoiceId")]
	public string InvoiceId { get; set; }

	[JsonProperty("tierId")]
	[JsonPropertyName("tierId")]
	public string TierId { get; set; }

	[JsonProperty("eventId")]
	[JsonPropertyName("eventId")]
	public string EventId { get; set; }

	[JsonProperty("isLive")]
	[JsonPropertyName("isLive")]
	public bool IsLive { get; set; }
}
