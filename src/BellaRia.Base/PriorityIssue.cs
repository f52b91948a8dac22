/*
 * Holds one tracked issue's title, number and link, together with its vote count and its active
 * and lifetime pledge scores. Newtonsoft.Json and System.Text.Json use the same names for these
 * fields.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

[JsonObject(MemberSerialization.OptIn)]
public class PriorityIssue
{
    /// <summary>
    /// Constants exposed for callers; nothing in this class reads them.
    /// </summary>
    public const string TASK_KEY = "update-priority-issues";
    public const string PRIORITY_ISSUES_ID = "PriorityIssues";

    [JsonProperty(PropertyName = "title")]
    [JsonPropertyName("title")]
    public string Title { get; set; }
    
    [JsonProperty(PropertyName = "issueNumber")]
    [JsonPropertyName("issueNumber")]
	public int IssueNumber { get; set; }

    [JsonProperty(PropertyName = "issueURL")]
    [JsonPropertyName("issueURL")]
    public string IssueURL { get; set; }
    
    [JsonProperty(PropertyName = "voteCount")]
	[JsonPropertyName("voteCount")]
    public int VoteCount { get; set; }

    /// <summary>
    /// Pledge scores are doubles, while votes are whole counts.
    /// </summary>
    [JsonProperty(PropertyName = "activePledgeScore")]
	[JsonPropertyName("activePledgeScore")]
    public double ActivePledgeScore { get; set; }

    [JsonProperty(PropertyName = "lifetimePledgeScore")]
	[JsonPropertyName("lifetimePledgeScore")]
    public double LifetimePledgeScore { get; set; }
}
