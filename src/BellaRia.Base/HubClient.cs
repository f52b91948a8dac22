/*
 * The hub methods the client calls, each invoking the hub method of the same name on the cloud's
 * current connection.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.SignalR.Client;

namespace BellaRia.Base;

/// <summary>
/// Each method sends the hub method named by nameof of itself, so renaming a method here also
/// changes the name the hub is asked to run.
/// </summary>
public class HubClient : IHubServer
{
	private readonly BellaRiaInterface _cloud;

	/// <summary>
	/// The connection is read again on every call, so a call made after a reconnect goes over the
	/// new connection, and a call made while the cloud has none throws InvalidOperationException
	/// before anything is sent.
	/// </summary>
	private HubConnection Connection => _cloud.HubConnection ?? throw new InvalidOperationException("Not connected to the hub");

	public HubClient(BellaRiaInterface cloud)
	{
		_cloud = cloud;
	}

	/// <summary>
	/// HubDebugClient.Pong stores the index of each pong it receives in LastPong, where it can be
	/// compared with the index sent here.
	/// </summary>
	public Task Ping(int index) => Connection.InvokeAsync(nameof(Ping), index);

	public Task SendMessage(Message message) => Connection.InvokeAsync(nameof(SendMessage), message);

	public Task MarkMessagesRead(MarkReadBatch batch) => Connection.InvokeAsync(nameof(MarkMessagesRead), batch);

	[Obsolete]
	public Task<StatusInitializationResult> InitializeStatus() => Connection.InvokeAsync<StatusInitializationResult>(nameof(InitializeStatus));

	/// <summary>
	/// The contacts arrive one at a time as the hub streams them, and the token given here is
	/// passed on to StreamAsync to end the stream.
	/// </summary>
	public IAsyncEnumerable<Contact> InitializeContacts(CancellationToken cancellationToken) => Connection.StreamAsync<Contact>(nameof(InitializeContacts), cancellationToken);

	public Task ListenOnContact(string contactId) => Connection.InvokeAsync(nameof(ListenOnContact), contactId);

	public Task ListenOnKey(string broadcastKey) => Connection.InvokeAsync(nameof(ListenOnKey), broadcastKey);

	public Task BroadcastStatus(UserStatus status, BroadcastTarget target) => Connection.InvokeAsync(nameof(BroadcastStatus), status, target);

	public Task<bool> UpdateContact(Contact contact) => Connection.InvokeAsync<bool>(nameof(UpdateContact), contact);

	/// <summary>
	/// When the defaults are used, a null userId and a false invisible flag are still sent to the
	/// hub as arguments.
	/// </summary>
	public Task RequestStatus(string userId = null, bool invisible = false) => Connection.InvokeAsync(nameof(RequestStatus), userId, invisible);

	public Task BroadcastSession(SessionInfo session, BroadcastTarget target) => Connection.InvokeAsync(nameof(BroadcastSession), session, target);

	public Task BroadcastSessionEnded(string sessionId, DateTime timestamp, BroadcastTarget target) => Connection.InvokeAsync(nameof(BroadcastSessionEnded), sessionId, timestamp, target);

	public Task ListenForLNLPokeRequests(string universeId, string connectionUrl) => Connection.InvokeAsync(nameof(ListenForLNLPokeRequests), universeId, connectionUrl);

	public Task RequestLNLPoke(string universeId, string connectionUrl, string address, int port) => Connection.InvokeAsync(nameof(RequestLNLPoke), universeId, connectionUrl, address, port);
}
