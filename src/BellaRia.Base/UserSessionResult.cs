/*
 * The answer to a login or a finished registration: the session (or user) it produced.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class UserSessionResult<T>
{
    [JsonProperty(PropertyName = "entity")]
    [JsonPropertyName("entity")]
    public T Entity { get; set; }
}
