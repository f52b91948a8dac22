/*
 * Adds subscription history to supporter metadata: an active flag, months and cent totals, tier
 * bounds and the first and last support times. IsValid checks that the ranges are in order, and
 * IsSupporter also requires at least one month. Sanitize blanks the monetary amounts and keeps the
 * other fields.
 */
using Newtonsoft.Json;
using System;

namespace BellaRia.Base;

public abstract class SubscriptionSupporter : SupporterMetadata
{
    [JsonProperty(PropertyName = "isActiveSupporter")]
    [System.Text.Json.Serialization.JsonPropertyName("isActiveSupporter")]
    public bool IsActiveSupporter { get; set; }

    /// <summary>
    /// The abstract IsActive reads straight from the serialized flag, so it reflects whatever value
    /// was last stored.
    /// </summary>
    public override bool IsActive => IsActiveSupporter;

    [JsonProperty(PropertyName = "totalSupportMonths")]
    [System.Text.Json.Serialization.JsonPropertyName("totalSupportMonths")]
    public int TotalSupportMonths { get; set; }

    [JsonProperty(PropertyName = "totalSupportCents")]
    [System.Text.Json.Serialization.JsonPropertyName("totalSupportCents")]
    public int TotalSupportCents { get; set; }

    [JsonProperty(PropertyName = "lastTierCents")]
    [System.Text.Json.Serialization.JsonPropertyName("lastTierCents")]
    public int LastTierCents { get; set; }

    [JsonProperty(PropertyName = "highestTierCents")]
    [System.Text.Json.Serialization.JsonPropertyName("highestTierCents")]
    public int HighestTierCents { get; set; }

    [JsonProperty(PropertyName = "lowestTierCents")]
    [System.Text.Json.Serialization.JsonPropertyName("lowestTierCents")]
    public int LowestTierCents { get; set; }

    [JsonProperty(PropertyName = "firstSupportTimestamp")]
    [System.Text.Json.Serialization.JsonPropertyName("firstSupportTimestamp")]
    public DateTime FirstSupportTimestamp { get; set; }

    [JsonProperty(PropertyName = "lastSupportTimestamp")]
    [System.Text.Json.Serialization.JsonPropertyName("lastSupportTimestamp")]
    public DateTime LastSupportTimestamp { get; set; }

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public virtual bool IsValid => FirstSupportTimestamp <= LastSupportTimestamp && LowestTierCents <= HighestTierCents;

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public virtual bool IsSupporter => TotalSupportMonths > 0 && IsValid;

    /// <summary>
    /// Sets every cent field to -1 and leaves months, timestamps and the active flag unchanged.
    /// Lowest and highest then both equal -1, so IsValid still holds and IsSupporter still depends
    /// only on months.
    /// </summary>
    public override void Sanitize()
    {
        TotalSupportCents = -1;
        LastTierCents = -1;
        HighestTierCents = -1;
        LowestTierCents = -1;
    }
}
