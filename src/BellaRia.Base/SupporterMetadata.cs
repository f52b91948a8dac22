/*
 * The common base for every supporter kind. It declares the label, colour, priority, activity and
 * sanitizing members that each kind supplies, and orders instances by Priority. System.Text.Json
 * handles the three kinds polymorphically through the type discriminators listed on the class.
 */
using Elements.Core;
using Newtonsoft.Json;
using System;

namespace BellaRia.Base;

/// <summary>
/// Each name is written as a type discriminator when System.Text.Json serializes through the base
/// type, and it picks the concrete class when reading back.
/// </summary>
[System.Text.Json.Serialization.JsonDerivedType(typeof(PatreonSupporter), "patreon")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(StripeSupporter), "stripe")]
[System.Text.Json.Serialization.JsonDerivedType(typeof(PromoSupporter), "promo")]
public abstract class SupporterMetadata : IComparable<SupporterMetadata>
{
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public abstract LocaleString AccountNameOverride { get; }

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public abstract colorX? AccountNameColorOverride { get; }

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public abstract int Priority { get; }

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public abstract bool IsActive { get; }

    public abstract void Sanitize();

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public virtual bool ShowSupporterBadge => true;

    /// <summary>
    /// Sorts in ascending order of Priority, and equal priorities compare as 0. The other argument
    /// must be non-null, because its Priority is read directly.
    /// </summary>
    public int CompareTo(SupporterMetadata other)
    {
        return Priority.CompareTo(other.Priority);
    }
}
