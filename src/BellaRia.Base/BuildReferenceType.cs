/*
 * Build reference kinds where Undefined is an alias of Invalid, so both are 0.
 */
namespace BellaRia.Base;

public enum BuildReferenceType
{
	Invalid,
	VersionNumber,
	ChannelId,
	LatestInBranch,
	Undefined = Invalid,
}
