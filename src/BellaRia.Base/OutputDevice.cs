/*
 * Output device kinds, with Unknown at 0 as the default.
 */
namespace BellaRia.Base;

public enum OutputDevice
{
	Unknown,
	Screen,
	VR,
	Camera
}
