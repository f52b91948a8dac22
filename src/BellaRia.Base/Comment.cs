/*
 * Holds one comment: owner, id, posting time, sender, text and an optional id of the comment it
 * answers.
 */
using Newtonsoft.Json;
using System;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class Comment
{
	[JsonPropertyName("ownerId")]
	[JsonProperty(PropertyName = "ownerId")]
	public string OwnerId { get; set; }

	[JsonPropertyName("commentId")]
	[JsonProperty(PropertyName = "commentId")]
	public string CommentId { get; set; }

	/// <summary>
	/// Reads as DateTime.MinValue when absent.
	/// </summary>
	[JsonPropertyName("postedOn")]
	[JsonProperty(PropertyName = "postedOn")]
	public DateTime PostedOn { get; set; }

	[JsonPropertyName("commentSenderId")]
	[JsonProperty(PropertyName = "commentSenderId")]
	public string CommentSenderId { get; set; }

#nullable enable
	/// <summary>
	/// The JSON key is responseToCommentId although the property is named ReplyToCommentId; null
	/// means the comment replies to nothing.
	/// </summary>
	[JsonPropertyName("responseToCommentId")]
	[JsonProperty(PropertyName = "responseToCommentId")]
	public string? ReplyToCommentId { get; set; }

	[JsonPropertyName("content")]
	[JsonProperty(PropertyName = "content")]
	public string Content { get; set; }
}
