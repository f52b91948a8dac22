/*
 * A subscription supporter kind with priority 100, its own localized account-type label and an
 * sRGB hex colour. Each getter builds a fresh value on every read.
 */
using Elements.Core;
using Renderite.Shared;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class StripeSupporter : SubscriptionSupporter
{
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public override int Priority => 100;

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public override LocaleString AccountNameOverride => LocaleHelper.AsLocaleKey("Account.Type.Stripe");

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public override colorX? AccountNameColorOverride => colorX.FromHexCode("#6860FF", profile: ColorProfile.sRGB);
}
