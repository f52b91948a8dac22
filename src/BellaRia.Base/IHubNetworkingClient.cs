/*
 * Client callback asking for a poke over LNL to an address and port.
 */
using System.Threading.Tasks;

namespace BellaRia.Base;

public interface IHubNetworkingClient
{
    public Task PokeOverLNL(string connectionUrl, string address, int port);
}
