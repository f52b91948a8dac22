/*
 * Stand-in of the cloud service: the real-time hub (SignalR, MessagePack protocol) on /hub. A
 * connection is accepted only with a live session in its Authorization header, in the same form as
 * the REST calls. What it keeps about connections is in HubState.cs, the contact rules in
 * ContactsState.cs.
 * - Contacts: InitializeContacts streams the caller's sides and listens on those that accept the
 *   caller; UpdateContact sets the caller's side and tells both users ContactAddedOrUpdated.
 * - Status: a user's status reaches only those the user accepts (see State.Resolve). ListenOnContact
 *   needs the contact to accept the caller. RequestStatus asks the contacts' clients to
 *   SendStatusToUser the caller; an invisible caller instead gets their last statuses, so they do
 *   not learn of it. ListenOnKey tells the key's owner KeyListenerAdded.
 * - Sessions: BroadcastSession / BroadcastSessionEnded relay ReceiveSessionUpdate / RemoveSession to
 *   a target; a session kept here may only be broadcast by its host.
 * - Messages: SendMessage needs the recipient to accept the sender; it keeps the message and gives
 *   it to the recipient (ReceiveMessage) and the sender (MessageSent). MarkMessagesRead sets the
 *   read time of the caller's received messages and tells the sender (MessagesRead).
 * - LNL pokes go to the connections listening for that universe and URL (PokeOverLNL).
 * - Ping is answered with Pong. Moderation notices (UserPublicBanned, UserMuteBanned,
 *   UserSpectatorBanned) go to every connection: the public ban from PUT /admin/publicbans/{id},
 *   the others from PUT /admin/mutebans/{id} and /admin/spectatorbans/{id}.
 */
using System.Runtime.CompilerServices;
using BellaRia.Base;
using Microsoft.AspNetCore.SignalR;
using static CloudServer.Auth;

namespace CloudServer;

public static class HubEndpoints
{
	public static void MapHubEndpoints(this WebApplication app)
	{
		app.MapHub<CloudHub>("/hub");
		app.MapPut("/admin/mutebans/{userId}", (HttpContext c, string userId) => c.Notice("UserMuteBanned", userId));
		app.MapPut("/admin/spectatorbans/{userId}", (HttpContext c, string userId) => c.Notice("UserSpectatorBanned", userId));
	}

	public static IHubClients HubClients(this HttpContext c) => c.RequestServices.GetRequiredService<IHubContext<CloudHub>>().Clients;

	/// <summary>Sends a moderation notice about a user to every connection.</summary>
	public static async Task<IResult> Notice(this HttpContext c, string method, string userId)
	{
		var s = c.St();
		lock (s.Gate)
		{
			if (!s.Accounts.ContainsKey(userId))
				return Err(404, "No such user");
		}
		await c.HubClients().All.SendAsync(method, userId);
		return Results.NoContent();
	}
}

public class CloudHub : Hub
{
	readonly State state;

	public CloudHub(State state)
	{
		this.state = state;
	}

	string UserId => (string)Context.Items["userId"]!;

	IClientProxy User(string userId) => Clients.Group("user:" + userId);

	public override Task OnConnectedAsync()
	{
		var session = Context.GetHttpContext()?.CallerSession();
		if (session == null)
			throw new HubException("Not signed in or session expired");
		Context.Items["userId"] = session.UserId;
		lock (state.Gate)
			state.HubConnections[Context.ConnectionId] = session.UserId;
		return Groups.AddToGroupAsync(Context.ConnectionId, "user:" + session.UserId);
	}

	public override Task OnDisconnectedAsync(Exception? exception)
	{
		lock (state.Gate)
			state.DropConnection(Context.ConnectionId);
		return Task.CompletedTask;
	}

	public Task Ping(int index) => Clients.Caller.SendAsync("Pong", index);

	public async IAsyncEnumerable<Contact> InitializeContacts([EnumeratorCancellation] CancellationToken cancellationToken)
	{
		List<Contact> contacts;
		lock (state.Gate)
		{
			contacts = state.ContactsOf(UserId);
			foreach (var contact in contacts.Where(c => state.Accepts(c.ContactUserId, UserId)))
				State.Listen(state.StatusListeners, contact.ContactUserId, Context.ConnectionId);
		}
		foreach (var contact in contacts)
		{
			cancellationToken.ThrowIfCancellationRequested();
			yield return contact;
			await Task.Yield();
		}
	}

	public async Task<bool> UpdateContact(Contact contact)
	{
		(Contact Owner, Contact? Other) sides;
		lock (state.Gate)
		{
			var owner = state.Accounts[UserId];
			if (contact == null || (contact.OwnerId ?? UserId) != UserId || contact.ContactUserId == UserId
				|| !state.Accounts.TryGetValue(contact.ContactUserId ?? "", out var other))
				return false;
			sides = state.SetContact(owner, other, contact.ContactStatus);
		}
		await User(UserId).SendAsync("ContactAddedOrUpdated", sides.Owner);
		if (sides.Other != null)
			await User(sides.Other.OwnerId).SendAsync("ContactAddedOrUpdated", sides.Other);
		return true;
	}

	public Task ListenOnContact(string contactId)
	{
		lock (state.Gate)
		{
			if (!state.Accepts(contactId, UserId))
				throw new HubException($"{contactId} has not accepted {UserId} as a contact");
			State.Listen(state.StatusListeners, contactId, Context.ConnectionId);
		}
		return Task.CompletedTask;
	}

	public async Task ListenOnKey(string broadcastKey)
	{
		string? owner;
		lock (state.Gate)
		{
			State.Listen(state.KeyListeners, broadcastKey, Context.ConnectionId);
			owner = state.KeyOwner(broadcastKey);
		}
		if (owner != null)
			await User(owner).SendAsync("KeyListenerAdded", broadcastKey, Context.ConnectionId);
	}

	public async Task BroadcastStatus(UserStatus status, BroadcastTarget target)
	{
		if (status?.UserId != UserId || string.IsNullOrEmpty(status.UserSessionId))
			throw new HubException("A status is broadcast only by its own user, with its userSessionId");
		List<string> connections;
		lock (state.Gate)
		{
			state.KeepStatus(status);
			connections = state.Resolve(UserId, target);
		}
		await Clients.Clients(connections).SendAsync("ReceiveStatusUpdate", status);
	}

	public async Task RequestStatus(string? userId, bool invisible)
	{
		var statuses = new List<UserStatus>();
		var asked = new List<string>();
		lock (state.Gate)
		{
			IEnumerable<string> ids = userId != null ? [userId] : state.ContactsOf(UserId).Select(c => c.ContactUserId);
			foreach (var id in ids.Where(id => state.Accepts(id, UserId)))
			{
				if (invisible)
					statuses.AddRange(state.LiveStatuses(id));
				else
					asked.Add(id);
			}
		}
		foreach (var status in statuses)
			await Clients.Caller.SendAsync("ReceiveStatusUpdate", status);
		foreach (var id in asked)
			await User(id).SendAsync("SendStatusToUser", UserId);
	}

	public Task BroadcastSession(SessionInfo session, BroadcastTarget target) =>
		Relay(session?.SessionId, target, "ReceiveSessionUpdate", session);

	public Task BroadcastSessionEnded(string sessionId, DateTime timestamp, BroadcastTarget target) =>
		Relay(sessionId, target, "RemoveSession", sessionId, timestamp);

	async Task Relay(string? sessionId, BroadcastTarget target, string method, params object?[] args)
	{
		List<string> connections;
		lock (state.Gate)
		{
			if (string.IsNullOrEmpty(sessionId) || state.HostedSessions.TryGetValue(sessionId, out var kept) && kept.HostUserId != UserId)
				throw new HubException("Only the host broadcasts a session");
			connections = state.Resolve(UserId, target);
		}
		await Clients.Clients(connections).SendCoreAsync(method, args);
	}

	public async Task SendMessage(Message message)
	{
		if (message?.IsValid != true || message.SenderId != UserId)
			throw new HubException("Invalid message, or not sent by the caller");
		Message kept;
		lock (state.Gate)
		{
			if (!state.Accepts(message.RecipientId, UserId))
				throw new HubException($"{message.RecipientId} has not accepted {UserId} as a contact");
			var conversation = state.Conversation(UserId, message.RecipientId);
			// a message sent again (e.g. retried) is confirmed again, not kept twice
			var found = conversation.Find(m => m.Id == message.Id);
			if (found == null)
			{
				conversation.Add(found = message.Clone());
				found.OwnerId = null;
				found.SendTime = found.LastUpdateTime = DateTime.UtcNow;
				found.ReadTime = null;
			}
			kept = found.Clone();
		}
		await User(kept.RecipientId).SendAsync("ReceiveMessage", State.ForOwner(kept, kept.RecipientId));
		await User(UserId).SendAsync("MessageSent", State.ForOwner(kept, UserId));
	}

	public async Task MarkMessagesRead(MarkReadBatch batch)
	{
		if (batch?.SenderId == null || batch.Ids == null || batch.Ids.Count > MarkReadBatch.MAX_BATCH_SIZE)
			throw new HubException($"A batch names its sender and at most {MarkReadBatch.MAX_BATCH_SIZE} ids");
		var read = new ReadMessageBatch { RecipientId = UserId, ReadTime = batch.ReadTime == default ? DateTime.UtcNow : batch.ReadTime, Ids = [] };
		lock (state.Gate)
		{
			foreach (var m in state.Conversation(UserId, batch.SenderId).Where(m => m.RecipientId == UserId && m.ReadTime == null && batch.Ids.Contains(m.Id)))
			{
				m.ReadTime = read.ReadTime;
				m.LastUpdateTime = DateTime.UtcNow;
				read.Ids.Add(m.Id);
			}
		}
		if (read.Ids.Count > 0)
			await User(batch.SenderId).SendAsync("MessagesRead", read);
	}

	public Task ListenForLNLPokeRequests(string universeId, string connectionUrl)
	{
		lock (state.Gate)
			State.Listen(state.PokeListeners, universeId + " " + connectionUrl, Context.ConnectionId);
		return Task.CompletedTask;
	}

	public async Task RequestLNLPoke(string universeId, string connectionUrl, string address, int port)
	{
		if (string.IsNullOrWhiteSpace(address) || port is < 1 or > 65535)
			throw new HubException("A poke needs an address and a port");
		List<string> connections;
		lock (state.Gate)
			connections = state.PokeListeners.GetValueOrDefault(universeId + " " + connectionUrl, []).ToList();
		await Clients.Clients(connections).SendAsync("PokeOverLNL", connectionUrl, address, port);
	}
}
