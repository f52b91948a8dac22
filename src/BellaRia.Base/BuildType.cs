/*
 * Thirteen build types numbered 0 to 12 in declared order, with no explicit values.
 */
namespace BellaRia.Base;

public enum BuildType
{
	Unity_Mono,
	Unity_Mono_Debug,
	Unity_IL2CPP_Release,
	Unity_IL2CPP_Master,
	HeadlessNetFramework,
	HeadlessNet,
	UnitySDK,
	ServerClient,
	WorldClient,
	LocalWorldClient,
	AppMonitorClient,
	AppMonitorHeadlessClient,
	HeadlessClient,
}
