/*
 * Two build applications: App is 0 and Launcher is 1.
 */
namespace BellaRia.Base;

public enum BuildApplication
{
	App,
	Launcher
}
