/*
 * A subscription supporter kind that sorts below every other kind and never shows the supporter
 * badge. It has its own label key and colour, and a more lenient supporter test than the base
 * class.
 */
using Elements.Core;
using Renderite.Shared;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class PromoSupporter : SubscriptionSupporter
{
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public override int Priority => int.MinValue;

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public override LocaleString AccountNameOverride => LocaleHelper.AsLocaleKey("Account.Type.Promo");

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public override colorX? AccountNameColorOverride => colorX.FromHexCode("#FFFDB9", profile: ColorProfile.sRGB);

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public override bool ShowSupporterBadge => false;

    /// <summary>
    /// Unlike the base rule, this requires no support months, so a promo with TotalSupportMonths of
    /// 0 still counts as long as its timestamps and tiers are in order.
    /// </summary>
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public override bool IsSupporter => IsValid;
}
