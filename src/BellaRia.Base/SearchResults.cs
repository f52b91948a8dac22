/*
 * Wraps one page of search results as a list of records plus a flag that says whether more results
 * exist.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

[JsonObject(MemberSerialization.OptIn)]
public class SearchResults<R> where R : class, IRecord, new()
{
    /// <summary>
    /// Include makes Newtonsoft.Json write a null list and a false flag instead of leaving them
    /// out.
    /// </summary>
    [JsonProperty("records", DefaultValueHandling = DefaultValueHandling.Include)]
    [JsonPropertyName("records")]
    public List<R> Records { get; set; }

    [JsonProperty("hasMoreResults", DefaultValueHandling = DefaultValueHandling.Include)]
    [JsonPropertyName("hasMoreResults")]
    public bool HasMoreResults { get; set; }

    /// <summary>
    /// Deserializers need this constructor; it leaves Records null.
    /// </summary>
    public SearchResults()
    {

    }

    public SearchResults(List<R> records, bool hasMore)
    {
        Records = records;
        HasMoreResults = hasMore;
    }
}
