/*
 * Takes the status callbacks of the hub and hands each to the manager that keeps that state.
 */
namespace BellaRia.Base;

public class HubStatusController : IHubStatusClient
{
	private readonly BellaRiaInterface _cloud;

	public HubStatusController(BellaRiaInterface cloud)
	{
		_cloud = cloud;
	}

	public Task ReceiveStatusUpdate(UserStatus status)
	{
		_cloud.Contacts.ContactStatusUpdated(status);
		return Task.CompletedTask;
	}

	public Task SendStatusToUser(string userId)
	{
		_cloud.Status.SendStatusToUser(userId);
		return Task.CompletedTask;
	}

	public Task ContactAddedOrUpdated(Contact contact)
	{
		_cloud.Contacts.ContactAddedOrUpdated(contact);
		return Task.CompletedTask;
	}

	public Task ReceiveSessionUpdate(SessionInfo info)
	{
		_cloud.Sessions.UpdateSessionInfo(info);
		return Task.CompletedTask;
	}

	public Task RemoveSession(string sessionId, DateTime timestamp)
	{
		_cloud.Sessions.RemoveSession(sessionId, timestamp);
		return Task.CompletedTask;
	}

	/// <summary>
	/// Someone started listening on a key of ours: our status goes out again with the next update.
	/// </summary>
	public Task KeyListenerAdded(string broadcastKey, string connectionId)
	{
		_cloud.Status.ForceUpdate();
		return Task.CompletedTask;
	}
}
