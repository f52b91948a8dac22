/*
 * Four launch shoutout kinds, from TextSmall at 0 through Sponsor at 3.
 */
namespace BellaRia.Base;

public enum LaunchShoutoutType
{
	TextSmall,
	TextLarge,
	Verbal,
	Sponsor
}
