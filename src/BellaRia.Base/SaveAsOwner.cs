/*
 * Two save-as owners: LocalMachine is 0 and CloudUser is 1.
 */
namespace BellaRia.Base;

public enum SaveAsOwner
{
	LocalMachine,
	CloudUser
}
