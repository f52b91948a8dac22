/*
 * Stand-in of the cloud service: the real-time hub (SignalR, MessagePack protocol) on /hub. A
 * connection is accepted only with a live session in its Authorization header, in the same form as
 * the REST calls.
 */
using System.Runtime.CompilerServices;
using BellaRia.Base;
using Microsoft.AspNetCore.SignalR;

namespace CloudServer;

public static class HubEndpoints
{
	public static void AddHubServices(IServiceCollection services) => services.AddSignalR().AddMessagePackProtocol();

	public static void MapHubEndpoints(WebApplication app) => app.MapHub<CloudHub>("/hub");
}

public class CloudHub : Hub
{
	readonly State state;

	public CloudHub(State state)
	{
		this.state = state;
	}

	string UserId => (string)Context.Items["userId"]!;

	public override Task OnConnectedAsync()
	{
		var session = Context.GetHttpContext()?.CallerSession();
		if (session == null)
			throw new HubException("Not signed in or session expired");
		Context.Items["userId"] = session.UserId;
		return Groups.AddToGroupAsync(Context.ConnectionId, "user:" + session.UserId);
	}

	public Task Ping(int index) => Clients.Caller.SendAsync("Pong", index);

	public async IAsyncEnumerable<Contact> InitializeContacts([EnumeratorCancellation] CancellationToken cancellationToken)
	{
		List<Contact> contacts;
		lock (state.Gate)
			contacts = state.ContactsOf(UserId);
		foreach (var contact in contacts)
		{
			cancellationToken.ThrowIfCancellationRequested();
			yield return contact;
			await Task.Yield();
		}
	}
}
