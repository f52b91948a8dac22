/*
 * Five build change kinds, from Feature at 0 through Bugfix at 4.
 */
namespace BellaRia.Base;

public enum BuildChangeType
{
	Feature,
	Tweak,
	Optimization,
	Security,
	Bugfix
}
