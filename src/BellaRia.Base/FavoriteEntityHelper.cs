/*
 * Extension that treats only the zero FavoriteEntity value as publicly readable.
 */
namespace BellaRia.Base;

public static class FavoriteEntityHelper
{
	public static bool IsPubliclyReadable(this FavoriteEntity entity)
	{
		if (entity != 0)
		{
			return false;
		}
		return true;
	}
}
