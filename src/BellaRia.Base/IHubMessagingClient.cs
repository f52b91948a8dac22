/*
 * Client callbacks the hub invokes for received, sent and read messages.
 */
using System.Threading.Tasks;

namespace BellaRia.Base;

public interface IHubMessagingClient
{
    public Task ReceiveMessage(Message message);
    public Task MessageSent(Message message);
    public Task MessagesRead(ReadMessageBatch readBatch);
}
