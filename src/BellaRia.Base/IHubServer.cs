/*
 * Methods a client invokes on the real-time hub. They cover pings, messaging, status and session
 * broadcasts, contact handling and LNL poke requests.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace BellaRia.Base;

public interface IHubServer
{
    public Task Ping(int index);

    #region Messaging
    public Task SendMessage(Message message);

    public Task MarkMessagesRead(MarkReadBatch batch);
    #endregion  Messaging

    #region Status

    [Obsolete]
    public Task<StatusInitializationResult> InitializeStatus();

    /// <summary>
    /// Streams contacts asynchronously, and the token cancels the stream.
    /// </summary>
    public IAsyncEnumerable<Contact> InitializeContacts(CancellationToken cancellationToken);

    public Task ListenOnContact(string contactId);

    public Task ListenOnKey(string broadcastKey);

    public Task BroadcastStatus(UserStatus status, BroadcastTarget target);

    public Task<bool> UpdateContact(Contact contact);

    /// <summary>
    /// Both parameters are optional and default to null and false.
    /// </summary>
    public Task RequestStatus(string userId = null, bool invisible = false);

    public Task BroadcastSession(SessionInfo session, BroadcastTarget target);

    public Task BroadcastSessionEnded(string sessionId, DateTime timestamp, BroadcastTarget target);
    #endregion
    /// <summary>
    /// The connectionUrl, address and port here have the same shape as the parameters of
    /// IHubNetworkingClient.PokeOverLNL.
    /// </summary>
    public Task ListenForLNLPokeRequests(string universeId, string connectionUrl);

    public Task RequestLNLPoke(string universeId, string connectionUrl, string address, int port);
}
