/*
 * Abstract base for a payment or subscription event. It holds the amount and currency, a validity
 * window, an invalidation flag, the entitlements granted, and a tier name and note. Validity is
 * not stored: it is worked out on each call from IsInvalidated and the window. For that reason
 * IsValid is left out of both JSON forms.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

public abstract class FundingEvent
{
	[JsonProperty(PropertyName = "amount")]
	[JsonPropertyName("amount")]
	public decimal Amount { get; set; } = 0m;

	[JsonProperty(PropertyName = "currency")]
	[JsonPropertyName("currency")]
	public string Currency { get; set; } = null;

	[JsonProperty(PropertyName = "eventTimestamp")]
	[JsonPropertyName("eventTimestamp")]
	public DateTime EventTimestamp { get; set; }

	[JsonProperty(PropertyName = "validityStart")]
	[JsonPropertyName("validityStart")]
	public DateTime ValidityStart { get; set; } = DateTime.MinValue;

	[JsonProperty(PropertyName = "validityEnd")]
	[JsonPropertyName("validityEnd")]
	public DateTime ValidityEnd { get; set; }

	[JsonProperty(PropertyName = "isInvalidated")]
	[JsonPropertyName("isInvalidated")]
	public bool IsInvalidated { get; set; }

	[JsonProperty(PropertyName = "entitlements")]
	[JsonPropertyName("entitlements")]
	public List<Entitlement> Entitlements { get; set; }

	[JsonProperty(PropertyName = "tierName")]
	[JsonPropertyName("tierName")]
	public string TierName { get; set; } = null;

	[JsonProperty(PropertyName = "note")]
	[JsonPropertyName("note")]
	public string Note { get; set; } = null;

	[System.Text.Json.Serialization.JsonIgnore]
	[Newtonsoft.Json.JsonIgnore]
	public bool IsValid => IsValidAtTime(DateTime.UtcNow);

	/// <summary>
	/// Both window ends are inclusive, so a time equal to either bound passes. ValidityEnd has no
	/// initializer, so an unset end of DateTime.MinValue makes the event invalid at every later
	/// time. IsValid passes UtcNow, and DateTime comparison ignores Kind, so the bounds only line
	/// up if they are stored as UTC.
	/// </summary>
	public bool IsValidAtTime(DateTime time)
	{
		if (IsInvalidated)
		{
			return false;
		}
		if (time < ValidityStart)
		{
			return false;
		}
		if (time > ValidityEnd)
		{
			return false;
		}
		return true;
	}
}
