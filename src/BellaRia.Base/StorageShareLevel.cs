/*
 * Storage share levels, from None at 0 through Share at 3.
 */
namespace BellaRia.Base;

public enum StorageShareLevel
{
	None,
	Groups,
	GroupsAndUsers,
	Share,
}
