/*
 * Three publishing platforms, with Steam at 0 as the default.
 */
namespace BellaRia.Base;

public enum PublishingPlatform
{
	Steam,
	SideQuest,
	ItchIo
}
