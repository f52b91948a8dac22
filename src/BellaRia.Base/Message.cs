/*
 * Holds one chat message as seen by one owner, who is either its sender or its recipient. The
 * owner-relative helpers (IsSent, IsReceived, IsRead, OtherUserId) all compare SenderId and
 * RecipientId against OwnerId. Content is a JSON string written by SetContent and read back by
 * ExtractContent with the same type. Newtonsoft is opt-in here, so it writes only members that
 * carry JsonProperty. System.Text.Json and MessagePack skip only the members marked to be ignored,
 * so computed and client-only state never reaches the wire.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using MessagePack;
using Newtonsoft.Json;

namespace BellaRia.Base;

[MessagePackObject(true)]
[JsonObject(MemberSerialization.OptIn)]
public class Message
{
	public const int MAX_ID_LENGTH = 64;

	/// <summary>
	/// "MSG-" plus the 36-character GUID text gives a 40-character id, which passes IsValidId's
	/// limit of under 64. Version 7 GUIDs begin with a timestamp, so later ids tend to sort after
	/// earlier ones.
	/// </summary>
	public static string GenerateId()
	{
		return "MSG-" + Guid.CreateVersion7();
	}

	/// <summary>
	/// OwnerId, MessageType and the times are not checked. A message with a good id and non-blank
	/// sender, recipient and content passes even when its Content is not valid JSON.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	[IgnoreMember]
	public bool IsValid
		=> IsValidId(Id) &&
		   !string.IsNullOrWhiteSpace(SenderId) &&
		   !string.IsNullOrWhiteSpace(RecipientId) &&
		   !string.IsNullOrWhiteSpace(Content);

	/// <summary>
	/// An id of exactly 64 characters fails, because the length must be below MAX_ID_LENGTH.
	/// NotNullWhen(true) lets callers treat id as non-null after a true result.
	/// </summary>
	public static bool IsValidId([NotNullWhen(true)] string id) => !string.IsNullOrWhiteSpace(id) && id.StartsWith("MSG-") && id.Length < MAX_ID_LENGTH;

	/// <summary>
	/// When set by the client, this primarily denotes a locally queued message that is retrying
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	[IgnoreMember]
	public SendStatus? SendStatus { get; set; }

	[JsonProperty(PropertyName = "id")]
	[JsonPropertyName("id")]
	public string Id { get; set; }

	[JsonProperty(PropertyName = "ownerId")]
	[JsonPropertyName("ownerId")]
	public string OwnerId { get; set; }

	[JsonProperty(PropertyName = "recipientId")]
	[JsonPropertyName("recipientId")]
	public string RecipientId { get; set; }

	[JsonProperty(PropertyName = "senderId")]
	[JsonPropertyName("senderId")]
	public string SenderId { get; set; }

	[JsonProperty(PropertyName = "senderUserSessionId")]
	[JsonPropertyName("senderUserSessionId")]
	public string SenderUserSessionId { get; set; }

	[JsonProperty(PropertyName = "messageType")]
	[JsonPropertyName("messageType")]
	[Newtonsoft.Json.JsonConverter(typeof(NewtonDefaultingStringEnumConverter<MessageType>))]
	[System.Text.Json.Serialization.JsonConverter(typeof(JsonDefaultingStringEnumConverter<MessageType>))]
	public MessageType MessageType { get; set; }

	[JsonProperty(PropertyName = "content")]
	[JsonPropertyName("content")]
	public string Content { get; set; }

	/// <summary>
	/// Uses default System.Text.Json options, so property names must match case exactly. A null
	/// Content makes Deserialize throw ArgumentNullException, and text that does not fit T throws
	/// JsonException.
	/// </summary>
	public T ExtractContent<T>()
	{
		return System.Text.Json.JsonSerializer.Deserialize<T>(Content);
	}

	/// <summary>
	/// Serializes with default System.Text.Json options, whatever Newtonsoft settings the rest of
	/// the record uses, so ExtractContent&lt;T&gt; reads the text back with the same rules.
	/// </summary>
	public void SetContent<T>(T obj)
	{
		Content = System.Text.Json.JsonSerializer.Serialize(obj);
	}

	[JsonProperty(PropertyName = "sendTime")]
	[JsonPropertyName("sendTime")]
	public DateTime SendTime { get; set; }
	
	[JsonProperty(PropertyName = "lastUpdateTime")]
	[JsonPropertyName("lastUpdateTime")]
	public DateTime LastUpdateTime { get; set; }

	[JsonProperty(PropertyName = "readTime")]
	[JsonPropertyName("readTime")]
	public DateTime? ReadTime { get; set; }

	/// <summary>
	/// This property is false by default and is set by the server if the record comes from a non-Migrated table
	/// </summary>
	[JsonProperty(PropertyName = "isMigrated")]
	[JsonPropertyName("isMigrated")]
	public bool IsMigrated { get; set; }
	// ----- Helpers -----
	[System.Text.Json.Serialization.JsonIgnore]
	[IgnoreMember]
	public bool IsSelfMessage => RecipientId == OwnerId && SenderId == RecipientId;

	/// <summary>
	/// A self message, where all three ids are equal, counts as both sent and received.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	[IgnoreMember]
	public bool IsSent => SenderId == OwnerId;

	[System.Text.Json.Serialization.JsonIgnore]
	[IgnoreMember]
	public bool IsReceived => RecipientId == OwnerId;

	/// <summary>
	/// A self message counts as read even while ReadTime is null.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	[IgnoreMember]
	public bool IsRead => ReadTime != null || IsSelfMessage;

	/// <summary>
	/// Getter and setter both pick the side by checking whether the owner is the sender. For
	/// example, with OwnerId A, SenderId A and RecipientId B, the getter returns B and the setter
	/// replaces RecipientId. For a self message the getter returns the owner.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	[IgnoreMember]
	public string OtherUserId
	{
		get
		{
			if (SenderId == OwnerId)
			{
				return RecipientId;
			}
			return SenderId;
		}
		set
		{
			if (SenderId == OwnerId)
			{
				RecipientId = value;
			}
			else
			{
				SenderId = value;
			}
		}
	}

	[System.Text.Json.Serialization.JsonIgnore]
	[IgnoreMember]
	public bool IsPreFetched { get; set; }

	/// <summary>
	/// String representation for debugging
	/// </summary>
	/// <returns></returns>
	public override string ToString()
	{
		return $"Id: {Id}, OwnerId: {OwnerId}, RecipientId: {RecipientId}, SenderId: {SenderId}, Type: {MessageType}";
	}

	/// <summary>
	/// Does a memberwise clone of this message
	/// </summary>
	/// <returns>The clone</returns>
	public Message Clone()
	{
		// Every field is copied as is, so setting a property on the clone leaves the original
		// unchanged.
		return (Message) MemberwiseClone();
	}
}
