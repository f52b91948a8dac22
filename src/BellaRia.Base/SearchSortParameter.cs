/*
 * Sort fields where LastModificationDate aliases LastUpdateDate, so both are 1, and Random is 5.
 */
namespace BellaRia.Base;

public enum SearchSortParameter
{
	CreationDate,
	LastUpdateDate,
	FirstPublishTime,
	TotalVisits,
	Name,
	Random,
	LastModificationDate = LastUpdateDate,
}
