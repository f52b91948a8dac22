// Stands in for the maker's library Elements.Assets: asset metadata records, variant
// descriptors and asset constants.
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace Elements.Assets;

/// <summary>The kind of an asset's metadata and variants.</summary>
public enum AssetVariantType
{
	Bitmap,
	Cubemap,
	Volume,
	Mesh,
	Shader,
	GaussianSplat,
}

public static class AssetUtil
{
	/// <summary>Version of the asset variant computations this client asks the service for.</summary>
	public const int COMPUTE_VERSION = 1;
}

/// <summary>Metadata of one asset; AssetIdentifier is the asset's hash.</summary>
public interface IAssetMetadata
{
	string AssetIdentifier { get; }
}

public class BitmapMetadata : IAssetMetadata
{
	[JsonProperty(PropertyName = "assetIdentifier")]
	[JsonPropertyName("assetIdentifier")]
	public string AssetIdentifier { get; set; } = "";
}

public class CubemapMetadata : IAssetMetadata
{
	[JsonProperty(PropertyName = "assetIdentifier")]
	[JsonPropertyName("assetIdentifier")]
	public string AssetIdentifier { get; set; } = "";
}

public class VolumeMetadata : IAssetMetadata
{
	[JsonProperty(PropertyName = "assetIdentifier")]
	[JsonPropertyName("assetIdentifier")]
	public string AssetIdentifier { get; set; } = "";
}

public class MeshMetadata : IAssetMetadata
{
	[JsonProperty(PropertyName = "assetIdentifier")]
	[JsonPropertyName("assetIdentifier")]
	public string AssetIdentifier { get; set; } = "";
}

public class ShaderMetadata : IAssetMetadata
{
	[JsonProperty(PropertyName = "assetIdentifier")]
	[JsonPropertyName("assetIdentifier")]
	public string AssetIdentifier { get; set; } = "";
}

public class GaussianSplatMetadata : IAssetMetadata
{
	[JsonProperty(PropertyName = "assetIdentifier")]
	[JsonPropertyName("assetIdentifier")]
	public string AssetIdentifier { get; set; } = "";
}

/// <summary>Describes a variant of an asset to be computed; VariantIdentifier names it in URLs.</summary>
public interface IAssetVariantDescriptor;

public class Texture2DVariantDescriptor : IAssetVariantDescriptor
{
	public string VariantIdentifier { get; set; } = "";
}

public class CubemapVariantDescriptor : IAssetVariantDescriptor
{
	public string VariantIdentifier { get; set; } = "";
}

public class Texture3DVariantDescriptor : IAssetVariantDescriptor
{
	public string VariantIdentifier { get; set; } = "";
}

public class ShaderVariantDescriptor : IAssetVariantDescriptor
{
	public string VariantIdentifier { get; set; } = "";
}

public class MeshVariantDescriptor : IAssetVariantDescriptor
{
	public string VariantIdentifier { get; set; } = "";
}

public class GaussianSplatVariantDescriptor : IAssetVariantDescriptor
{
	public string VariantIdentifier { get; set; } = "";
}
