/*
 * Build platforms, with Any at 0 ahead of four specific targets.
 */
namespace BellaRia.Base;

public enum BuildPlatform
{
	Any,
	Windows_x64,
	Linux_x64,
	Android_ARM7,
	OculusQuest
}
