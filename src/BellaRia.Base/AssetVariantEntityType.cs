/*
 * Pairs six asset kinds as Metadata members at even values and Variant members at the next odd
 * values.
 */
namespace BellaRia.Base;

public enum AssetVariantEntityType
{
	BitmapMetadata,
	BitmapVariant,
	CubemapMetadata,
	CubemapVariant,
	VolumeMetadata,
	VolumeVariant,
	MeshMetadata,
	MeshVariant,
	ShaderMetadata,
	ShaderVariant,
	GaussianSplatMetadata,
	GaussianSplatVariant
}
