/*
 * A record search: whose records, whether private ones are included, the sort order, an optional
 * date range (MinDate and MaxDate, either may be left open), how many results to skip (Offset,
 * for paging) and how many to return.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class SearchParameters
{
    [JsonProperty(PropertyName = "byOwner", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("byOwner")]
    public string ByOwner { get; set; }

    [JsonProperty(PropertyName = "private")]
    [JsonPropertyName("private")]
    public bool Private { get; set; }

    [JsonProperty(PropertyName = "sortBy")]
    [JsonPropertyName("sortBy")]
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    public SearchSortParameter SortBy { get; set; }

    [JsonProperty(PropertyName = "sortDirection")]
    [JsonPropertyName("sortDirection")]
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    public SearchSortDirection SortDirection { get; set; }

    [JsonProperty(PropertyName = "minDate", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("minDate")]
    public DateTime? MinDate { get; set; }

    [JsonProperty(PropertyName = "maxDate", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("maxDate")]
    public DateTime? MaxDate { get; set; }

    [JsonProperty(PropertyName = "offset")]
    [JsonPropertyName("offset")]
    public int Offset { get; set; }

    [JsonProperty(PropertyName = "count")]
    [JsonPropertyName("count")]
    public int Count { get; set; }
}
