/*
 * Client callbacks the hub invokes for status updates, status requests, contact changes, session
 * updates, timestamped session removals and new key listeners.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace BellaRia.Base;

public interface IHubStatusClient
{
    public Task ReceiveStatusUpdate(UserStatus status);
    public Task SendStatusToUser(string userId);
    public Task ContactAddedOrUpdated(Contact contact);
    public Task ReceiveSessionUpdate(SessionInfo info);
    public Task RemoveSession(string sessionId, DateTime timestamp);
    public Task KeyListenerAdded(string broadcastKey, string connectionId);
}
