/*
 * Sort directions, with Ascending at 0 as the default.
 */
namespace BellaRia.Base;

public enum SearchSortDirection
{
	Ascending,
	Descending
}
