/*
 * Stand-in of the cloud service: messages between users (jobs.md D1), kept once per pair of users;
 * each user gets them with ownerId set to themselves. Sending and read receipts go through the hub
 * (HubEndpoints.cs); over REST:
 * - GET users/{me}/messages?maxItems=&user=&unreadOnly=&fromTime=: with fromTime, the oldest
 *   maxItems messages sent at or after it, oldest first; without, the newest maxItems, newest first.
 *   user narrows to the conversation with that user, unreadOnly=true to received messages not read.
 * - POST users/{me}/messages, body Message: stores it as it is (kept times and read state; replaces
 *   one with the same id), for a message the caller sent or received; nobody is told.
 */
using System.Globalization;
using BellaRia.Base;
using static CloudServer.Auth;

namespace CloudServer;

public sealed partial class State
{
	/// <summary>"userA userB" (ordinal order) → the messages between the two.</summary>
	public readonly Dictionary<string, List<Message>> Messages = [];

	public List<Message> Conversation(string userA, string userB)
	{
		var key = string.CompareOrdinal(userA, userB) < 0 ? userA + " " + userB : userB + " " + userA;
		if (!Messages.TryGetValue(key, out var messages))
			Messages[key] = messages = [];
		return messages;
	}

	public static Message ForOwner(Message message, string ownerId)
	{
		var copy = message.Clone();
		copy.OwnerId = ownerId;
		return copy;
	}

	public List<Message> History(string ownerId, string? user, DateTime? fromTime, int maxItems, bool unreadOnly)
	{
		var all = user != null ? Conversation(ownerId, user)
			: Messages.Where(kv => kv.Key.Split(' ').Contains(ownerId)).SelectMany(kv => kv.Value);
		all = all.Where(m => !unreadOnly || (m.RecipientId == ownerId && m.ReadTime == null));
		all = fromTime != null
			? all.Where(m => m.SendTime >= fromTime).OrderBy(m => m.SendTime)
			: all.OrderByDescending(m => m.SendTime);
		return all.Take(maxItems).Select(m => ForOwner(m, ownerId)).ToList();
	}
}

public static class MessagesEndpoints
{
	public static void MapMessagesEndpoints(this WebApplication app)
	{
		app.MapGet("/users/{userId}/messages", (HttpContext c, string userId, int? maxItems, string? user, bool? unreadOnly, string? fromTime) =>
		{
			DateTime? from = null;
			if (fromTime != null)
			{
				if (!DateTime.TryParse(fromTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
					return Err(400, "Invalid fromTime");
				from = parsed;
			}
			if (maxItems is not > 0)
				return Err(400, "maxItems must be positive");
			return c.Locked(s => c.NotMe(userId) ?? Ok(s.History(userId, user, from, maxItems.Value, unreadOnly == true)));
		}).NeedsUser();

		app.MapPost("/users/{userId}/messages", async (HttpContext c, string userId) =>
		{
			if (c.NotMe(userId) is { } denied)
				return denied;
			var message = await c.Read<Message>();
			if (message?.IsValid != true || (message.OwnerId ??= userId) != userId)
				return Err(400, "Invalid message, or not the caller's");
			if (message.SenderId != userId && message.RecipientId != userId)
				return Err(400, "The caller neither sent nor received the message");
			if (message.SendTime == default)
				message.SendTime = DateTime.UtcNow;
			if (message.LastUpdateTime == default)
				message.LastUpdateTime = message.SendTime;
			return c.Locked(s =>
			{
				var conversation = s.Conversation(message.SenderId, message.RecipientId);
				conversation.RemoveAll(m => m.Id == message.Id);
				conversation.Add(message);
				return Results.NoContent();
			});
		}).NeedsUser();
	}
}
