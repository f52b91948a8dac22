/*
 * Stand-in of the cloud service: what the assets area keeps (see AssetEndpoints.cs). Stored assets
 * are keyed by their signature, the lower-case SHA-256 hash of their bytes, or {hash}&{variant} for
 * a variant; every owner that uploaded one holds it and is charged its bytes once.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using BellaRia.Base;

namespace CloudServer;

public sealed class StoredAsset
{
	public required byte[] Bytes;
	public HashSet<string> Owners = [];
}

public sealed class AssetUpload
{
	public required string Id, OwnerId, Signature, Key, Endpoint;
	public string? Variant;
	public long TotalBytes;
	public int ChunkSize, TotalChunks;
	public DateTime CreatedOn = DateTime.UtcNow;
	public UploadState State = UploadState.UploadingChunks;
	/// <summary>Part number (1-based) → the part's bytes and the ETag answered for it.</summary>
	public Dictionary<int, (byte[] Bytes, string ETag)> Parts = [];

	public string Hash => Signature.Split('&')[0];

	public int PartLength(int partNumber) => (int)(partNumber < TotalChunks ? ChunkSize : TotalBytes - (long)ChunkSize * (TotalChunks - 1));

	public AssetUploadData ToData() => new()
	{
		Id = Id,
		Hash = Hash,
		Variant = Variant!,
		OwnerId = OwnerId,
		TotalBytes = TotalBytes,
		ChunkSize = ChunkSize,
		TotalChunks = TotalChunks,
		UploadState = State,
		CreatedOn = CreatedOn,
		UploadKey = Key,
		UploadEndpoint = Endpoint,
		IsDirectUpload = false,
		MaxUploadConcurrency = AssetEndpoints.MaxUploadConcurrency,
	};
}

/// <summary>A message of the computation queue; it is hidden from other readers until VisibleAt.</summary>
public sealed class QueuedComputation
{
	public required string Id;
	public required AssetVariantComputationTask Task;
	public string QueueName = AssetEndpoints.ComputationQueue;
	public string? PopReceipt;
	public DateTime VisibleAt = DateTime.UtcNow;
	public int DequeueCount;
}

public sealed partial class State
{
	public readonly Dictionary<string, StoredAsset> StoredAssets = new(StringComparer.OrdinalIgnoreCase);
	public readonly Dictionary<string, AssetUpload> AssetUploads = [];
	/// <summary>(hash, kind such as BitmapMetadata) → the metadata as it was stored.</summary>
	public readonly Dictionary<(string Hash, AssetVariantEntityType Kind), JsonObject> AssetMetadata = [];
	/// <summary>{hash}&{variant} of the variants requested and not yet reported finished.</summary>
	public readonly HashSet<string> PendingVariants = new(StringComparer.OrdinalIgnoreCase);
	public readonly List<QueuedComputation> AssetComputations = [];
	public readonly Dictionary<string, (byte[] Bytes, string ContentType)> Thumbnails = [];

	/// <summary>The owner's storage, or null when there is no such owner.</summary>
	public Storage? AssetOwnerStorage(string ownerId) =>
		Accounts.TryGetValue(ownerId, out var a) ? UserStorage(a) : Groups.TryGetValue(ownerId, out var g) ? GroupStorage(g) : null;

	/// <summary>
	/// Puts the chunks together in part order and stores them, or names why not. Chunks must list
	/// every part once, in ascending order, each with the ETag its upload was answered with; the
	/// bytes of an asset (not of a variant) must hash to the hash the upload names.
	/// </summary>
	public string? FinishUpload(AssetUpload upload, List<AssetChunk>? chunks, string uploaderId)
	{
		if (chunks == null || chunks.Count != upload.TotalChunks)
			return $"The upload has {upload.TotalChunks} chunks, {chunks?.Count ?? 0} were listed";
		for (int i = 0; i < chunks.Count; i++)
		{
			if (chunks[i].Index != i)
				return $"Chunks must be listed in ascending order: position {i} lists chunk {chunks[i].Index}";
			if (!upload.Parts.TryGetValue(i + 1, out var part) || part.ETag != chunks[i].Key)
				return $"Chunk {i} does not match an uploaded part";
		}
		var bytes = upload.Parts.OrderBy(p => p.Key).SelectMany(p => p.Value.Bytes).ToArray();
		upload.Parts.Clear();
		if (upload.Variant == null)
		{
			var actual = Convert.ToHexStringLower(SHA256.HashData(bytes));
			if (actual != upload.Hash)
			{
				upload.State = UploadState.Failed;
				return $"Signature mismatch: the uploaded bytes hash to {actual}, the upload names {upload.Hash}";
			}
		}
		if (!StoredAssets.TryGetValue(upload.Signature, out var stored))
			StoredAssets[upload.Signature] = stored = new StoredAsset { Bytes = bytes };
		if (stored.Owners.Add(upload.OwnerId))
			AddUsage(upload.OwnerId, stored.Bytes.LongLength, IdUtil.GetOwnerType(upload.OwnerId) == OwnerType.Group ? uploaderId : null);
		upload.State = UploadState.Uploaded;
		return null;
	}

	/// <summary>The signatures ({hash}&{variant}) of the asset's stored variants.</summary>
	public List<string> StoredVariants(string hash) =>
		StoredAssets.Keys.Where(k => k.StartsWith(hash + "&", StringComparison.OrdinalIgnoreCase)).Order().ToList();
}
