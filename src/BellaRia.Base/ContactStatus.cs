/*
 * Seven contact states numbered 0 to 6, so an unset field reads as None.
 */
namespace BellaRia.Base;

public enum ContactStatus
{
	None,
	SearchResult,
	Requested,
	Ignored,
	Blocked,
	Accepted,
	SearchBlocked,
}
