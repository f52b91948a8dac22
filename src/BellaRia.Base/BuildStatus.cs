/*
 * Build states in declared order, from Nonexistent at 0 to FailedToBuild at 4.
 */
namespace BellaRia.Base;

public enum BuildStatus
{
	Nonexistent,
	ScheduledToBuild,
	Building,
	Built,
	FailedToBuild
}
