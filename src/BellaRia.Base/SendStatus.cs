/*
 * Send states: Sending 0, Failed 1, Sent 2.
 */
namespace BellaRia.Base;

public enum SendStatus
{
	Sending,
	Failed,
	Sent
}
