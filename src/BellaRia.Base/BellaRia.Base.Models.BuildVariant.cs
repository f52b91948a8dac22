/*
 * Sorts build types into graphical and headless app clients, and adds the build type to the
 * identifier of app build variants.
 */
using Elements.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BellaRia.Base
{
    public static class AppBuildTypeExtensions
    {
        /// <summary>
        /// Unlisted members, including any added later, fall to false. A new type therefore counts
        /// as neither graphical nor headless, and so not as an app client, until it is added to a
        /// switch.
        /// </summary>
        public static bool IsGraphicalClient(this BuildType type) => type switch
        {
            BuildType.ServerClient => true,
            BuildType.WorldClient => true,
            BuildType.LocalWorldClient => true,
            BuildType.AppMonitorClient => true,
            _ => false,
        };
        public static bool IsHeadless(this BuildType type) => type switch
        {
            BuildType.AppMonitorHeadlessClient => true,
            BuildType.HeadlessClient => true,
            _ => false,
        };

        public static bool IsAppClient(this BuildType type) => IsGraphicalClient(type) || IsHeadless(type);
    }

    public class AppBuildVariant : BuildVariant<AppBuildVariantDescriptor>
    {
    }

    public class AppBuildVariantDescriptor : BuildVariantDescriptor
    {
        [JsonProperty(PropertyName = "buildType")]
        [System.Text.Json.Serialization.JsonPropertyName("buildType")]
        [JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public BuildType BuildType { get; set; }

        /// <summary>
        /// Appends the separator and the enum name to the base identifier. If the base returns X,
        /// the default separator with HeadlessClient yields X-HeadlessClient.
        /// </summary>
        public override string GetIdString(bool includeVersion, string separator = "-") => base.GetIdString(includeVersion, separator) + separator + BuildType.ToString();
    }

}
