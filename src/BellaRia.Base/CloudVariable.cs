/*
 * The value of one cloud variable: the owner it is stored for, its path and its value as text.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class CloudVariable
{
    [JsonProperty(PropertyName = "ownerId")]
    [JsonPropertyName("ownerId")]
    public string VariableOwnerId { get; set; }

    [JsonProperty(PropertyName = "path")]
    [JsonPropertyName("path")]
    public string Path { get; set; }

    [JsonProperty(PropertyName = "value")]
    [JsonPropertyName("value")]
    public string Value { get; set; }

    public override string ToString()
    {
        // Owner "U-a", path "G-x.Favorites.Home" and value "v" give
        // "Cloud Variable. U-a:G-x.Favorites.Home = v".
        return $"Cloud Variable. {VariableOwnerId}:{Path} = {Value}";
    }
}
