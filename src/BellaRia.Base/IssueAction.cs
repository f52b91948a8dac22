/*
 * Four issue actions, with None at 0 as the default.
 */
namespace BellaRia.Base;

public enum IssueAction
{
	None,
	Close,
	Update,
	RequestResolveConfirmation
}
