/*
 * A subscription supporter kind whose priority is 100, with a localized account-type label and an
 * sRGB hex colour. Each getter builds a new value every time it is read.
 */
using Elements.Core;
using Renderite.Shared;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class PatreonSupporter : SubscriptionSupporter
{
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public override int Priority => 100;

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public override LocaleString AccountNameOverride => LocaleHelper.AsLocaleKey("Account.Type.Patreon");

    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public override colorX? AccountNameColorOverride => colorX.FromHexCode("#FF424D", profile: ColorProfile.sRGB);
}
