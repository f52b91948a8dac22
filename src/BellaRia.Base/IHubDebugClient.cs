/*
 * Client callbacks for hub debugging: an indexed pong and a text message.
 */
using System.Threading.Tasks;

namespace BellaRia.Base;

public interface IHubDebugClient
{
    public Task Pong(int index);
    public Task Debug(string message);
}
