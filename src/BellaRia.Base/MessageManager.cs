/*
 * The messages between the signed-in user and their contacts: the history and storing over REST,
 * sending and read receipts through the hub, and the hub's messaging callbacks, which update the
 * messages held for each contact and raise the events.
 */
using Elements.Core;

namespace BellaRia.Base;

public class MessageManager : BellaRiaModule, IHubMessagingClient
{
	private readonly Dictionary<string, List<Message>> _messages = new();
	private readonly object _lock = new();

	public event Action<Message> OnMessageReceived;
	public event Action<ReadMessageBatch> OnMessagesRead;

	public MessageManager(BellaRiaInterface cloud) : base(cloud)
	{
	}

	/// <summary>
	/// The history of the signed-in user. With fromTime: the oldest maxItems messages sent at or after it,
	/// oldest first; without: the newest maxItems, newest first. user narrows it to one contact, unreadOnly
	/// to received messages not read yet.
	/// </summary>
	public Task<CloudResult<List<Message>>> GetMessages(DateTime? fromTime, int maxItems, string user, bool unreadOnly)
	{
		var query = $"users/{CurrentUserID}/messages?maxItems={maxItems}&unreadOnly={(unreadOnly ? "true" : "false")}";
		if (!string.IsNullOrEmpty(user))
			query += "&user=" + Uri.EscapeDataString(user);
		if (fromTime != null)
			query += "&fromTime=" + Uri.EscapeDataString(fromTime.Value.ToUniversalTime().ToString("o"));
		return Api.GET<List<Message>>(query);
	}

	/// <summary>
	/// Stores a message of the signed-in user as it is (times and read state kept), e.g. one carried over
	/// from another cloud. Nobody is told.
	/// </summary>
	public Task<CloudResult> StoreMessage(Message message)
	{
		return Api.POST($"users/{CurrentUserID}/messages", message);
	}

	/// <summary>
	/// The messages held for a contact (sent, received and read through the hub since sign-in), oldest first.
	/// </summary>
	public void GetMessages(string contactId, List<Message> list)
	{
		lock (_lock)
		{
			if (_messages.TryGetValue(contactId, out var messages))
				list.AddRange(messages);
		}
	}

	/// <summary>
	/// Sends a message to its RecipientId through the hub. It is held as Sending until the hub confirms it
	/// (MessageSent), or marked Failed when the hub call fails.
	/// </summary>
	public async Task SendMessage(Message message)
	{
		message.Id ??= Message.GenerateId();
		message.OwnerId = CurrentUserID;
		message.SenderId = CurrentUserID;
		message.SenderUserSessionId = Cloud.Status.UserSessionId;
		message.SendTime = message.LastUpdateTime = DateTime.UtcNow;
		message.SendStatus = SendStatus.Sending;
		message = Hold(message);
		try
		{
			await Cloud.HubClient.SendMessage(message).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			message.SendStatus = SendStatus.Failed;
			UniLog.Error($"Failed to send message {message.Id}:\n{ex}", false);
			throw;
		}
	}

	/// <summary>
	/// Marks the given received messages read now and tells their senders, in batches per sender.
	/// </summary>
	public async Task MarkMessagesRead(IEnumerable<Message> messages)
	{
		var readTime = DateTime.UtcNow;
		var unread = messages.Where(m => m.IsReceived && !m.IsRead).ToList();
		foreach (var m in unread)
			m.ReadTime = readTime;
		foreach (var sender in unread.GroupBy(m => m.SenderId))
		{
			foreach (var chunk in sender.Select(m => m.Id).Chunk(MarkReadBatch.MAX_BATCH_SIZE))
			{
				var batch = new MarkReadBatch { SenderId = sender.Key, Ids = chunk.ToList(), ReadTime = readTime };
				await Cloud.HubClient.MarkMessagesRead(batch).ConfigureAwait(false);
			}
		}
	}

	public Task ReceiveMessage(Message message)
	{
		message = Hold(message);
		OnMessageReceived?.Invoke(message);
		return Task.CompletedTask;
	}

	public Task MessageSent(Message message)
	{
		message.SendStatus = SendStatus.Sent;
		Hold(message);
		return Task.CompletedTask;
	}

	public Task MessagesRead(ReadMessageBatch readBatch)
	{
		lock (_lock)
		{
			if (_messages.TryGetValue(readBatch.RecipientId, out var messages))
			{
				foreach (var m in messages)
				{
					if (readBatch.Ids.Contains(m.Id))
						m.ReadTime = readBatch.ReadTime;
				}
			}
		}
		OnMessagesRead?.Invoke(readBatch);
		return Task.CompletedTask;
	}

	/// <summary>
	/// Adds a message to its contact's list, or brings the one held with the same id (e.g. the one being
	/// sent) up to date; returns the message held.
	/// </summary>
	private Message Hold(Message message)
	{
		lock (_lock)
		{
			if (!_messages.TryGetValue(message.OtherUserId, out var messages))
				_messages[message.OtherUserId] = messages = new List<Message>();
			var held = messages.Find(m => m.Id == message.Id);
			if (held == null)
			{
				messages.Add(message);
				return message;
			}
			held.SendTime = message.SendTime;
			held.LastUpdateTime = message.LastUpdateTime;
			held.ReadTime = message.ReadTime;
			held.SendStatus = message.SendStatus;
			return held;
		}
	}

	internal void Reset()
	{
		lock (_lock)
			_messages.Clear();
	}
}
