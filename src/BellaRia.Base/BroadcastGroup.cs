/*
 * Five broadcast targets, from Public at 0 to ConnectionIds at 4.
 */
namespace BellaRia.Base;

public enum BroadcastGroup
{
	Public,
	AllContacts,
	SpecificContacts,
	BroadcastKey,
	ConnectionIds
}
