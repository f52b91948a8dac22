/*
 * Two issue systems: GitHub is 0 and Moderation is 1.
 */
namespace BellaRia.Base;

public enum IssueSystem
{
	GitHub,
	Moderation
}
