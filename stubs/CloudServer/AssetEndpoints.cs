/*
 * Stand-in of the cloud service: assets (jobs.md I1–I4, rows 65–80) and the storage that serves them.
 * - Upload, for an owner under users/ or groups/ that the caller is (or is a member of):
 *   POST {owner}/assets/{signature}/upload?size=N starts an upload of N bytes (403 "Out of space"
 *   past the owner's quota) and answers its AssetUploadData: chunks of 64 KiB (more
 *   when that makes over 10,000), the upload key and the chunk endpoint assetUploads/{id}. PUT there with Upload-Key and
 *   Part-Number (1-based) and the part's exact bytes, or none with From-URL and Range (a loopback URL
 *   the stand-in fetches the range from), answers {"etag"}. PATCH {owner}/assets/{signature}/upload/{id}
 *   with the chunks [{index, key = etag}] in ascending order puts the parts together and stores
 *   them; an asset's bytes must hash (SHA-256) to the hash it is uploaded under, else 409 with the
 *   reason and the upload is Failed. GET …/upload/{id} is the upload's state. A {signature} of
 *   {hash}&{variant} uploads a variant (not hashed: its bytes are derived from the asset's).
 *   Each owner is charged an asset's bytes once.
 * - Storage: GET/HEAD db/{signature} serves the bytes (no session; ranges; a MIME type from the
 *   first bytes), thumbnails/{id} a thumbnail stored by POST thumbnails?sessionId= (a form file).
 * - GET assets/{hash} (any stored asset), {owner}/assets/{hash} (one the owner holds): AssetInfo.
 * - Metadata of the kinds bitmap, cubemap, volume, mesh, shader, gaussianSplat: PUT/GET
 *   assets/{hash}/{kind}Metadata, POST assets/{kind}Metadata (hashes → those stored);
 *   GET shaders/{hash} is 200 when shader metadata is stored.
 * - Variants: POST assets/{hash}/{kind}Variant/{id} queues a computation of the variant unless it
 *   is stored or queued, and answers the stored variants (as does GET assets/{hash}/variants).
 * - Computation queue: GET processing/assetComputations takes the next visible message for 5 minutes
 *   with a new pop receipt (204 when none; a message taken 5 times goes to the poison queue, read
 *   with usePoisonQueue=true); PATCH extends it and answers the new receipt as text; DELETE …/{id}
 *   ?popReceipt= removes it; POST …/{hash}/{variantId} reports the variant, once uploaded, finished.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using BellaRia.Base;
using static CloudServer.Auth;

namespace CloudServer;

public static class AssetEndpoints
{
	public const int MaxUploadConcurrency = 4, ChunkBytes = 64 * 1024;
	public const string ComputationQueue = "assetComputations", PoisonQueue = "assetComputations-poison";
	static readonly TimeSpan Visibility = TimeSpan.FromMinutes(5);
	const int MaxDequeues = 5;
	static readonly HttpClient Fetcher = new();

	static readonly (byte[] Magic, string Mime)[] Mimes =
	[
		([0x89, (byte)'P', (byte)'N', (byte)'G'], "image/png"),
		([0xFF, 0xD8, 0xFF], "image/jpeg"),
		("GIF8"u8.ToArray(), "image/gif"),
	];

	static string Mime(byte[] bytes) => Mimes.FirstOrDefault(m => bytes.AsSpan().StartsWith(m.Magic)).Mime ?? "application/octet-stream";

	static bool IsKind(string kind, string suffix, out AssetVariantEntityType type) =>
		Enum.TryParse(kind, true, out type) && kind.EndsWith(suffix) && type.ToString().EndsWith(suffix);

	public static void MapAssetEndpoints(this WebApplication app)
	{
		var state = app.Services.GetRequiredService<State>();

		foreach (var owners in new[] { "users", "groups" })
		{
			app.MapPost($"/{owners}/{{ownerId}}/assets/{{signature}}/upload", (HttpContext c, string ownerId, string signature, long? size) => c.Locked(s =>
			{
				var me = c.Me().Id;
				var storage = s.AssetOwnerStorage(ownerId);
				if (storage == null)
					return Err(404, "No such owner");
				if (!s.ActsFor(me, ownerId))
					return Err(403, "Only the owner uploads its assets");
				var parts = signature.Split('&', 2);
				if (parts[0].Length != 64 || !parts[0].All(char.IsAsciiHexDigit) || parts is [_, ""])
					return Err(400, "An asset is uploaded under its SHA-256 hash");
				if (size is not >= 0)
					return Err(400, "The upload needs its size");
				var held = s.StoredAssets.TryGetValue(signature, out var stored) && stored.Owners.Contains(ownerId);
				if (!held && storage.UsedBytes + size > storage.QuotaBytes)
					return Err(403, $"Out of space: {storage.UsedBytes} of {storage.QuotaBytes} bytes used, the asset has {size}");
				var chunkSize = (int)Math.Max(ChunkBytes, (size.Value + 9_999) / 10_000);
				var id = State.NewToken(8);
				var upload = new AssetUpload
				{
					Id = id,
					OwnerId = ownerId,
					Signature = signature.ToLowerInvariant(),
					Variant = parts.Length > 1 ? parts[1] : null,
					Key = State.NewToken(),
					Endpoint = $"{c.Request.Scheme}://{c.Request.Host}{c.Request.PathBase}/assetUploads/{id}",
					TotalBytes = size.Value,
					ChunkSize = chunkSize,
					TotalChunks = (int)Math.Max(1, (size.Value + chunkSize - 1) / chunkSize),
				};
				s.AssetUploads[id] = upload;
				return Ok(upload.ToData());
			})).NeedsUser();

			app.MapPatch($"/{owners}/{{ownerId}}/assets/{{signature}}/upload/{{id}}", async (HttpContext c, string ownerId, string signature, string id) =>
			{
				var data = await c.Read<AssetUploadData>();
				return c.Locked(s =>
				{
					if (OwnUpload(s, c, ownerId, signature, id) is not { } upload)
						return Err(404, "No such upload");
					if (upload.State != UploadState.UploadingChunks)
						return Err(409, $"The upload is {upload.State}");
					var reason = s.FinishUpload(upload, data?.Chunks, c.Me().Id);
					if (reason != null)
						return Err(upload.State == UploadState.Failed ? 409 : 400, reason);
					return Ok(upload.ToData());
				});
			}).NeedsUser();

			app.MapGet($"/{owners}/{{ownerId}}/assets/{{signature}}/upload/{{id}}", (HttpContext c, string ownerId, string signature, string id) =>
				c.Locked(s => OwnUpload(s, c, ownerId, signature, id) is { } upload ? Ok(upload.ToData()) : Err(404, "No such upload"))).NeedsUser();

			app.MapGet($"/{owners}/{{ownerId}}/assets/{{hash}}", (HttpContext c, string ownerId, string hash) => c.Locked(s =>
			{
				if (!s.ActsFor(c.Me().Id, ownerId))
					return Err(403, "Only the owner reads its assets");
				return s.StoredAssets.TryGetValue(hash, out var a) && a.Owners.Contains(ownerId) ? Ok(new AssetInfo { Bytes = a.Bytes.LongLength }) : Err(404, "The owner holds no such asset");
			})).NeedsUser();
		}

		app.MapPut("/assetUploads/{id}", async (HttpContext c, string id) =>
		{
			AssetUpload? upload;
			int part;
			lock (state.Gate)
			{
				upload = state.AssetUploads.GetValueOrDefault(id);
				if (upload == null || c.Request.Headers["Upload-Key"] != upload.Key)
					return Err(403, "Unknown upload or wrong Upload-Key");
				if (!int.TryParse(c.Request.Headers["Part-Number"], out part) || part < 1 || part > upload.TotalChunks)
					return Err(400, $"Part-Number must be 1 to {upload.TotalChunks}");
				if (upload.State != UploadState.UploadingChunks)
					return Err(409, $"The upload is {upload.State}");
			}
			var bytes = await ReadPart(c);
			if (bytes == null)
				return Err(400, "From-URL must be a loopback http URL that serves the Range");
			if (bytes.Length != upload.PartLength(part))
				return Err(400, $"Part {part} must have {upload.PartLength(part)} bytes, not {bytes.Length}");
			var etag = Convert.ToHexStringLower(MD5.HashData(bytes));
			lock (state.Gate)
				upload.Parts[part] = (bytes, etag);
			c.Response.Headers.ETag = $"\"{etag}\"";
			return Ok(new CloudflareChunkResult { ETag = etag });
		});

		app.MapMethods("/db/{signature}", ["GET", "HEAD"], (HttpContext c, string signature) => c.Locked(s =>
			s.StoredAssets.TryGetValue(signature, out var a) ? Results.Bytes(a.Bytes, Mime(a.Bytes), enableRangeProcessing: true) : Err(404, "No such asset")));

		app.MapPost("/thumbnails", async (HttpContext c, string? sessionId) =>
		{
			var file = c.Request.HasFormContentType ? (await c.Request.ReadFormAsync()).Files.FirstOrDefault() : null;
			if (file == null || file.Length == 0)
				return Err(400, "The thumbnail comes as a form file");
			using var buffer = new MemoryStream();
			await file.CopyToAsync(buffer);
			var info = new ThumbnailInfo
			{
				Id = ThumbnailInfo.GenerateID(),
				Timestamp = DateTimeOffset.UtcNow,
				SessionId = sessionId!,
				UploaderOwnerId = c.Me().Id,
				UploaderIP = c.Connection.RemoteIpAddress?.ToString()!,
			};
			return c.Locked(s =>
			{
				s.Thumbnails[info.Id] = (buffer.ToArray(), file.ContentType ?? "image/webp");
				return Ok(info);
			});
		}).NeedsUser();

		app.MapGet("/thumbnails/{id}", (HttpContext c, string id) => c.Locked(s =>
			s.Thumbnails.TryGetValue(id, out var t) ? Results.Bytes(t.Bytes, t.ContentType) : Err(404, "No such thumbnail")));

		app.MapGet("/assets/{hash}", (HttpContext c, string hash) => c.Locked(s =>
			s.StoredAssets.TryGetValue(hash, out var a) ? Ok(new AssetInfo { Bytes = a.Bytes.LongLength }) : Err(404, "No such asset"))).NeedsUser();

		app.MapGet("/assets/{hash}/variants", (HttpContext c, string hash) => c.Locked(s =>
			s.StoredAssets.ContainsKey(hash) ? Ok(s.StoredVariants(hash)) : Err(404, "No such asset"))).NeedsUser();

		app.MapPut("/assets/{hash}/{kind}", async (HttpContext c, string hash, string kind) =>
		{
			if (!IsKind(kind, "Metadata", out var type))
				return Err(404, "No such metadata kind");
			var metadata = await c.Read<JsonObject>();
			if (metadata == null)
				return Err(400, "Metadata is a JSON object");
			var named = metadata["assetIdentifier"]?.GetValue<string>();
			if (!string.IsNullOrEmpty(named) && !string.Equals(named, hash, StringComparison.OrdinalIgnoreCase))
				return Err(400, "The metadata names another asset");
			return c.Locked(s =>
			{
				if (!s.StoredAssets.ContainsKey(hash))
					return Err(404, "No such asset");
				metadata["assetIdentifier"] = hash.ToLowerInvariant();
				s.AssetMetadata[(hash.ToLowerInvariant(), type)] = metadata;
				return Results.NoContent();
			});
		}).NeedsUser();

		app.MapGet("/assets/{hash}/{kind}", (HttpContext c, string hash, string kind) => c.Locked(s =>
			IsKind(kind, "Metadata", out var type) && s.AssetMetadata.TryGetValue((hash.ToLowerInvariant(), type), out var m) ? Ok(m) : Err(404, "No such metadata"))).NeedsUser();

		app.MapPost("/assets/{kind}", async (HttpContext c, string kind) =>
		{
			if (!IsKind(kind, "Metadata", out var type))
				return Err(404, "No such metadata kind");
			var hashes = await c.Read<List<string>>();
			if (hashes == null)
				return Err(400, "A list of hashes is expected");
			return c.Locked(s => Ok(hashes.Select(h => s.AssetMetadata.GetValueOrDefault((h.ToLowerInvariant(), type))).OfType<JsonObject>().ToList()));
		}).NeedsUser();

		app.MapGet("/shaders/{hash}", (HttpContext c, string hash) => c.Locked(s =>
			s.AssetMetadata.ContainsKey((hash.ToLowerInvariant(), AssetVariantEntityType.ShaderMetadata)) ? Results.Ok() : Err(404, "No valid shader of that asset"))).NeedsUser();

		app.MapPost("/assets/{hash}/{kind}/{variantId}", (HttpContext c, string hash, string kind, string variantId) => c.Locked(s =>
		{
			if (!IsKind(kind, "Variant", out var type))
				return Err(404, "No such variant kind");
			if (!s.StoredAssets.ContainsKey(hash))
				return Err(404, "No such asset");
			hash = hash.ToLowerInvariant();
			var variant = hash + "&" + variantId;
			if (!s.StoredAssets.ContainsKey(variant) && s.PendingVariants.Add(variant))
				s.AssetComputations.Add(new QueuedComputation
				{
					Id = State.NewToken(8),
					Task = new AssetVariantComputationTask { AssetSignature = hash, VariantId = variantId, EntityType = type },
				});
			return Ok(s.StoredVariants(hash));
		})).NeedsUser();

		app.MapGet("/processing/assetComputations", (HttpContext c, int? computeVersion, bool? usePoisonQueue) => c.Locked(s =>
		{
			if (computeVersion == null)
				return Err(400, "computeVersion is needed");
			var now = DateTime.UtcNow;
			foreach (var m in s.AssetComputations.Where(m => m.QueueName == ComputationQueue && m.VisibleAt <= now && m.DequeueCount >= MaxDequeues))
				m.QueueName = PoisonQueue;
			var queue = usePoisonQueue == true ? PoisonQueue : ComputationQueue;
			var message = s.AssetComputations.FirstOrDefault(m => m.QueueName == queue && m.VisibleAt <= now);
			if (message == null)
				return Results.NoContent();
			message.DequeueCount++;
			message.PopReceipt = State.NewToken(12);
			message.VisibleAt = now + Visibility;
			return Ok(new ExternalQueueObject<AssetVariantComputationTask> { Id = message.Id, PopReceipt = message.PopReceipt, Object = message.Task, QueueName = message.QueueName });
		})).NeedsUser();

		app.MapPatch("/processing/assetComputations", async (HttpContext c) =>
		{
			var held = await c.Read<ExternalQueueObject<AssetVariantComputationTask>>();
			return c.Locked(s =>
			{
				if (Held(s, held?.Id, held?.PopReceipt) is not { } message)
					return Err(404, "No message is held with that pop receipt");
				message.PopReceipt = State.NewToken(12);
				message.VisibleAt = DateTime.UtcNow + Visibility;
				return Results.Text(message.PopReceipt);
			});
		}).NeedsUser();

		app.MapDelete("/processing/assetComputations/{id}", (HttpContext c, string id, string? popReceipt) => c.Locked(s =>
		{
			if (Held(s, id, popReceipt) is not { } message)
				return Err(404, "No message is held with that pop receipt");
			s.AssetComputations.Remove(message);
			return Results.NoContent();
		})).NeedsUser();

		app.MapPost("/processing/assetComputations/{hash}/{variantId}", (HttpContext c, string hash, string variantId) => c.Locked(s =>
		{
			var variant = hash.ToLowerInvariant() + "&" + variantId;
			if (!s.PendingVariants.Contains(variant))
				return Err(404, "No computation of that variant is pending");
			if (!s.StoredAssets.ContainsKey(variant))
				return Err(409, "The variant has not been uploaded");
			s.PendingVariants.Remove(variant);
			return Results.NoContent();
		})).NeedsUser();
	}

	static AssetUpload? OwnUpload(State s, HttpContext c, string ownerId, string signature, string id) =>
		s.AssetUploads.TryGetValue(id, out var u) && u.OwnerId == ownerId && u.Signature == signature.ToLowerInvariant() && s.ActsFor(c.Me().Id, ownerId) ? u : null;

	/// <summary>The message of that id, while it is held (invisible) with that pop receipt.</summary>
	static QueuedComputation? Held(State s, string? id, string? popReceipt) =>
		s.AssetComputations.FirstOrDefault(m => m.Id == id && popReceipt != null && m.PopReceipt == popReceipt && m.VisibleAt > DateTime.UtcNow);

	/// <summary>The part's bytes: the body, or the Range fetched from the From-URL (null when that is not allowed).</summary>
	static async Task<byte[]?> ReadPart(HttpContext c)
	{
		var from = c.Request.Headers["From-URL"].ToString();
		if (string.IsNullOrEmpty(from))
		{
			using var body = new MemoryStream();
			await c.Request.Body.CopyToAsync(body);
			return body.ToArray();
		}
		if (!Uri.TryCreate(from, UriKind.Absolute, out var url) || url.Scheme != "http" || !(url.IsLoopback))
			return null;
		using var request = new HttpRequestMessage(HttpMethod.Get, url);
		request.Headers.TryAddWithoutValidation("Range", c.Request.Headers.Range.ToString());
		using var response = await Fetcher.SendAsync(request);
		return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : null;
	}
}
