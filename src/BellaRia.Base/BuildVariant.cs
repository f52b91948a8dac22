/*
 * Derives a build variant's serialized identifier by hashing a string built from its descriptor,
 * next to the variant's status and file list. The generic subclass supplies that string from its
 * descriptor with the version included, so Descriptor must be set before VariantId is read. The
 * descriptor builds the string as version text, separator, then platform name.
 */
using Elements.Core;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public abstract class BuildVariant
{
    /// <summary>
    /// Recomputed on every read and has no setter, so it is written out on serialization but never
    /// read back in.
    /// </summary>
    [JsonPropertyName("versionNumber")]
    [JsonProperty("versionNumber")]
    public string VariantId => CryptoHelper.HashIDToToken(GetIdString());

    [JsonPropertyName("status")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonProperty(PropertyName = "status")]
    public BuildStatus Status { get; set; }

    [JsonPropertyName("files")]
    [JsonProperty(PropertyName = "files")]
    public List<BuildFile> Files { get; set; }

    protected abstract string GetIdString();
}

public abstract class BuildVariant<D> : BuildVariant where D : BuildVariantDescriptor
{
    [JsonPropertyName("descriptor")]
    [JsonProperty(PropertyName = "descriptor")]
    public D Descriptor { get; set; }

    protected override string GetIdString()
    {
        // Passing true puts the version in the hashed string, so two variants differ in id when
        // they differ in version or platform.
        return Descriptor.GetIdString(true);
    }
}

public abstract class BuildVariantDescriptor
{
    [JsonPropertyName("versionNumber")]
    [JsonProperty(PropertyName = "versionNumber")]
    public VersionNumber VersionNumber { get; set; }

    [JsonPropertyName("versionString")]
    [JsonProperty(PropertyName = "versionString")]
    public string VersionString => VersionNumber.ToString();

    [JsonPropertyName("platform")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonProperty(PropertyName = "platform")]
    public BuildPlatform Platform { get; set; }

    /// <summary>
    /// With includeVersion false the result is only the platform enum name; with true and version
    /// text V it is "V-" followed by that name.
    /// </summary>
    public virtual string GetIdString(bool includeVersion, string separator = "-")
    {
        string result = "";

        if (includeVersion)
        {
            result = VersionNumber.ToString() + separator;
        }

        result += Platform.ToString();

        return result;
    }
}
