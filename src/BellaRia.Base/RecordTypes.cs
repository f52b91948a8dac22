/*
 * Lowercase string constants naming four record types.
 */
namespace BellaRia.Base;

public static class RecordTypes
{
	public const string DIRECTORY = "directory";
	
	public const string WORLD = "world";
	
	public const string LINK = "link";

	public const string OBJECT = "object";
}
