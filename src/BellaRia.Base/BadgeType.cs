/*
 * Two badge kinds: Static2D is 0 and Model is 1.
 */
namespace BellaRia.Base;

public enum BadgeType
{
	Static2D,
	Model
}
