/*
 * Nests funding figures in three levels. Each service has current and historical FundingStats.
 * Each of those holds totals over all tiers plus a per-tier map. Each FundingNumbers holds USD
 * total and average, a unique supporter count and per-currency sums. Every nested object and
 * dictionary is created at construction, so a new tree can be filled in without null checks.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class ServiceFundingStats
{
	[JsonProperty(PropertyName = "current")]
	[JsonPropertyName("current")]
	public FundingStats Current { get; set; } = new FundingStats();

	[JsonProperty(PropertyName = "historical")]
	[JsonPropertyName("historical")]
	public FundingStats Historical { get; set; } = new FundingStats();
}

public class FundingStats
{
	[JsonProperty(PropertyName = "allTiers")]
	[JsonPropertyName("allTiers")]
	public FundingNumbers AllTiers { get; set; } = new FundingNumbers();

	/// <summary>
	/// Starts empty; a tier key appears only once something adds numbers for it.
	/// </summary>
	[JsonProperty(PropertyName = "perTier")]
	[JsonPropertyName("perTier")]
	public Dictionary<string, FundingNumbers> PerTier { get; set; } = new Dictionary<string, FundingNumbers>();
}

public class FundingNumbers
{
	[JsonProperty(PropertyName = "totalAmountUSD")]
	[JsonPropertyName("totalAmountUSD")]
	public decimal TotalAmountUSD { get; set; }

	[JsonProperty(PropertyName = "averageAmountUSD")]
	[JsonPropertyName("averageAmountUSD")]
	public decimal AverageAmountUSD { get; set; }

	[JsonProperty(PropertyName = "totalUniqueSupporters")]
	[JsonPropertyName("totalUniqueSupporters")]
	public int TotalUniqueSupporters { get; set; }

	[JsonProperty(PropertyName = "totalAmountPerCurrency")]
	[JsonPropertyName("totalAmountPerCurrency")]
	public Dictionary<string, decimal> TotalAmountPerCurrency { get; set; } = new Dictionary<string, decimal>();
}
