/*
 * Extension that treats only the Avatar favorite as publicly readable.
 */
namespace BellaRia.Base;

public static class FavoriteEntityHelper
{
	public static bool IsPubliclyReadable(this FavoriteEntity entity)
	{
		if (entity != FavoriteEntity.Avatar)
		{
			return false;
		}
		return true;
	}
}
