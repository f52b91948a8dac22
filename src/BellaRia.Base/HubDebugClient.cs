/*
 * Receives the hub's debug callbacks: pongs to our pings and debug text.
 */
using Elements.Core;

namespace BellaRia.Base;

public class HubDebugClient : IHubDebugClient
{
	public int LastPong { get; private set; } = -1;

	public Task Pong(int index)
	{
		LastPong = index;
		return Task.CompletedTask;
	}

	public Task Debug(string message)
	{
		UniLog.Log("Hub debug: " + message);
		return Task.CompletedTask;
	}
}
