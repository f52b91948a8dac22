// Stands in for the maker's library Renderite.Shared: the colour profile enum.
namespace Renderite.Shared;

/// <summary>The colour space colour channels are given in.</summary>
public enum ColorProfile
{
	sRGB,
}
