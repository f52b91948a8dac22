/*
 * Integration tests of the asset interface against the shared cloud: chunked uploads from a file,
 * a stream and a URL, hash checking, gathering to files and streams, scheduling by priority,
 * metadata, thumbnails, the variant computation queue and the database URL helpers. Small
 * subclasses of CloudflareAssetUploadTask and GatherJob override one protected step each to delay,
 * count, gate or fail it, so the tests can watch ordering and failure handling. Stored content is
 * fetched back over HTTP through DBToHttp and compared byte for byte with what was uploaded.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Elements.Assets;
using Elements.Core;
using Xunit;

namespace BellaRia.Base.Tests;

/// <summary>
/// Shares the "cloud" collection and its CloudFixture with the other cloud tests, which keeps them
/// from running in parallel.
/// </summary>
[Collection("cloud")]
public class AssetTests
{
	readonly CloudFixture fixture;
	/// <summary>
	/// One client reused by every test to read stored assets over HTTP.
	/// </summary>
	static readonly HttpClient Http = new();

	public AssetTests(CloudFixture fixture)
	{
		this.fixture = fixture;
	}

	/// <summary>Random bytes (by default 4 chunks of the stand-in's 64 KiB) and their hash.</summary>
	static (byte[] Bytes, string Hash) NewAsset(int size = 230_000, byte[] prefix = null)
	{
		// 230,000 bytes needs four 65,536-byte chunks, since three hold only 196,608, and the
		// chunk-count assertions depend on that.
		var bytes = RandomNumberGenerator.GetBytes(size);
		// The prefix overwrites the first bytes before hashing, so the hash still matches the
		// content.
		prefix?.CopyTo(bytes, 0);
		return (bytes, Convert.ToHexStringLower(SHA256.HashData(bytes)));
	}

	/// <summary>
	/// Uploads under the current user, optionally as a variant of the hash.
	/// </summary>
	static Task<CloudResult<AssetUploadData>> Upload(BellaRiaInterface cloud, byte[] bytes, string hash, string variant = null) =>
		cloud.Assets.CreateStreamAssetUploadTask(cloud.CurrentUserID, hash, variant, new MemoryStream(bytes)).RunUpload();

	/// <summary>
	/// Turns a signature into its database URI and maps that to the default HTTP endpoint.
	/// </summary>
	static Uri Url(BellaRiaInterface cloud, string signature) => cloud.Assets.DBToHttp(cloud.Assets.GenerateURL(signature), DB_Endpoint.Default);

	sealed class Progress : IProgressIndicator
	{
		public float Max;
		/// <summary>
		/// Keeps only the highest value reported, updated under a lock.
		/// </summary>
		public void Report(float value) { lock (this) Max = Math.Max(Max, value); }
	}

	// I1: each source arrives in several chunks, the stand-in holds the bytes under their hash and charges each owner once
	[Fact]
	public async Task UploadsFileStreamAndUrlSourcesInChunks()
	{
		var cloud = await fixture.NewUser();
		var (fileBytes, fileHash) = NewAsset();
		var path = Path.GetTempFileName();
		await File.WriteAllBytesAsync(path, fileBytes);
		var progress = new Progress();
		// The cast exposes UploadData, which holds the chunk count.
		var fromFile = (CloudflareAssetUploadTask)cloud.Assets.CreateFileAssetUploadTask(cloud.CurrentUserID, fileHash, null, path, progress);
		var result = await fromFile.RunUpload();
		Assert.True(result.IsOK, result.Content);
		Assert.Equal((UploadState.Uploaded, 4), (result.Entity.UploadState, fromFile.UploadData.Entity.TotalChunks));
		// Progress must reach 1 by the end of the upload.
		Assert.Equal(1f, progress.Max);

		var (streamBytes, streamHash) = NewAsset();
		var fromStream = await Upload(cloud, streamBytes, streamHash);
		Assert.True(fromStream.IsOK, fromStream.Content);

		var other = await fixture.NewUser();
		// A second user uploads the same hash from the HTTP address of the first user's copy.
		var fromUrl = (CloudflareAssetUploadTask)other.Assets.CreateURLAssetUploadTask(other.CurrentUserID, fileHash, null, Url(cloud, fileHash));
		result = await fromUrl.RunUpload();
		Assert.True(result.IsOK, result.Content);
		Assert.Equal(4, fromUrl.UploadData.Entity.TotalChunks);

		Assert.Equal(fileBytes, await Http.GetByteArrayAsync(Url(cloud, fileHash)));
		Assert.Equal(streamBytes, await Http.GetByteArrayAsync(Url(cloud, streamHash)));
		Assert.Equal(fileBytes.Length, (await other.Assets.GetUserAssetInfo(fileHash)).Entity.Bytes);
		// The first user is charged for both assets, the second only for the one it uploaded,
		// although the bytes already existed.
		Assert.Equal(fileBytes.Length + streamBytes.Length, (await cloud.Storage.GetStorage(cloud.CurrentUserID)).Entity.UsedBytes);
		Assert.Equal(fileBytes.Length, (await other.Storage.GetStorage(other.CurrentUserID)).Entity.UsedBytes);
	}

	[Fact]
	public async Task UploadWhoseBytesDoNotMatchTheHashFailsWithTheReason()
	{
		var cloud = await fixture.NewUser();
		var (bytes, _) = NewAsset();
		// The hash of a different 10-byte buffer, which the uploaded bytes cannot match.
		var (_, otherHash) = NewAsset(10);
		var result = await Upload(cloud, bytes, otherHash);
		Assert.False(result.IsOK);
		Assert.Contains("Signature mismatch", result.Content);
		// After the mismatch nothing is stored under that hash and nothing is charged.
		Assert.Equal(HttpStatusCode.NotFound, (await cloud.Assets.GetGlobalAssetInfo(otherHash)).State);
		Assert.Equal(0, (await cloud.Storage.GetStorage(cloud.CurrentUserID)).Entity.UsedBytes);
	}

	/// <summary>Chunk 0 is reported last, so the parts come in out of order.</summary>
	sealed class FirstChunkLast : CloudflareAssetUploadTask
	{
		protected override void ProcessChunkUploadResult(int chunkIndex, CloudflareChunkResult result)
		{
			// Delaying chunk 0's result lets the later chunks finish first.
			if (chunkIndex == 0)
				Thread.Sleep(500);
			base.ProcessChunkUploadResult(chunkIndex, result);
		}
	}

	// the finalising call lists the chunks in index order, whatever order they completed in
	[Fact]
	public async Task ChunksCompletingOutOfOrderAreFinalisedInOrder()
	{
		var cloud = await fixture.NewUser();
		var (bytes, hash) = NewAsset();
		var task = new FirstChunkLast();
		// Initialised directly with the stream so this subclass's override is the one that runs.
		task.InitializeWithStream(cloud, cloud.CurrentUserID, hash, null, new MemoryStream(bytes), null, null, 0);
		var result = await task.RunUpload();
		Assert.True(result.IsOK, result.Content);
		// Identical bytes show the parts were joined in index order.
		Assert.Equal(bytes, await Http.GetByteArrayAsync(Url(cloud, hash)));
	}

	// I2
	[Fact]
	public async Task GathersAnAssetToAFileAndReadsItAsAStream()
	{
		var cloud = await fixture.NewUser();
		var (bytes, hash) = NewAsset(100_000);
		Assert.True((await Upload(cloud, bytes, hash)).IsOK);

		var job = new AssetGatherer<GatherJob>(cloud) { TemporaryPath = Path.GetTempPath() }.Gather(cloud.Assets.GenerateURLWithExtension(hash, "bin"));
		// Waits for the gather job to end before its state and file are checked.
		await job.Task;
		Assert.Equal(GatherJobState.Finished, job.State);
		Assert.Equal(bytes, await File.ReadAllBytesAsync(job.FilePath));

		using var stream = await cloud.Assets.GatherAsset(hash);
		using var read = new MemoryStream();
		await stream.CopyToAsync(read);
		Assert.Equal(bytes, read.ToArray());

		var failing = new AssetGatherer<FailingFinishJob>(cloud) { TemporaryPath = Path.GetTempPath() }.Gather(cloud.Assets.GenerateURLWithExtension(hash, "bin"));
		// The timeout keeps a job that never ends from hanging the test.
		await failing.Task.WaitAsync(TimeSpan.FromSeconds(30));
		// An exception in the finishing step leaves the job Failed and no longer active.
		Assert.Equal((GatherJobState.Failed, false), (failing.State, failing.Active));
	}

	sealed class FailingFinishJob : GatherJob
	{
		/// <summary>
		/// Fails the last step, after the download has succeeded.
		/// </summary>
		protected override Task<string> FinishGather() => throw new IOException("The disk is full");
	}

	sealed class CountingJob : GatherJob
	{
		public int Attempts;
		protected override Task RunDownload()
		{
			// Counts each download attempt so the test can check there was no retry.
			Attempts++;
			return base.RunDownload();
		}
	}

	[Fact]
	public async Task GatherOfAMissingAssetFailsWithoutRetrying()
	{
		var cloud = fixture.NewCloud();
		var job = new AssetGatherer<CountingJob>(cloud) { TemporaryPath = Path.GetTempPath() }.Gather(cloud.Assets.GenerateURL(NewAsset(1).Hash));
		await job.Task;
		// A 404 ends the job after one attempt.
		Assert.Equal((GatherJobState.Failed, HttpStatusCode.NotFound, 1), (job.State, job.StatusCode, job.Attempts));
		// Each NewAsset call makes a new random hash, so this is another asset never uploaded.
		Assert.Null(await cloud.Assets.GatherAsset(NewAsset(1).Hash));
	}

	/// <summary>Records the order jobs start in; the first waits for Gate.</summary>
	sealed class GatedJob : GatherJob
	{
		/// <summary>
		/// Static so every job the gatherer creates shares one gate and one start log.
		/// </summary>
		public static readonly TaskCompletionSource Gate = new();
		public static readonly List<string> Started = [];
		protected override async Task RunDownload()
		{
			lock (Started)
				Started.Add(URL.AbsolutePath);
			// The first job holds here until the test opens the gate, keeping the one slot busy.
			await Gate.Task;
			// Finishes the job without downloading anything.
			FinishGathering();
		}
	}

	[Fact]
	public async Task GathererStartsTheHighestPriorityWaitingJobFirst()
	{
		var gatherer = new AssetGatherer<GatedJob>(fixture.NewCloud());
		// One job at a time in the default category, so the rest must queue.
		gatherer.SetCategoryParallelism(GatherJob.DEFAULT_CATEGORY, 1);
		var jobs = new List<GatedJob> { gatherer.Gather(new Uri("http://127.0.0.1/first")) };
		// Waits until the first job holds the slot so the next three queue behind it.
		while (GatedJob.Started.Count == 0)
			await Task.Delay(10);
		jobs.Add(gatherer.Gather(new Uri("http://127.0.0.1/low"), 1));
		// Priorities 1, 5 and 3 are queued in that order; the expected start order shows a higher
		// number starts first.
		jobs.Add(gatherer.Gather(new Uri("http://127.0.0.1/high"), 5));
		jobs.Add(gatherer.Gather(new Uri("http://127.0.0.1/middle"), 3));
		GatedJob.Gate.SetResult();
		await Task.WhenAll(jobs.Select(j => j.Task));
		Assert.Equal(["/first", "/high", "/middle", "/low"], GatedJob.Started);
	}

	// I3
	[Fact]
	public async Task AssetInfoMetadataAndThumbnailRoundTrip()
	{
		var cloud = await fixture.NewUser();
		// The prefix gives the content the PNG signature, which the MIME check reads as image/png.
		var (bytes, hash) = NewAsset(5000, [0x89, (byte)'P', (byte)'N', (byte)'G']);
		Assert.True((await Upload(cloud, bytes, hash)).IsOK);
		Assert.Equal(bytes.Length, (await cloud.Assets.GetGlobalAssetInfo(hash)).Entity.Bytes);
		Assert.Equal(bytes.Length, (await cloud.Assets.GetUserAssetInfo(hash)).Entity.Bytes);
		Assert.Equal("image/png", (await cloud.Assets.GetAssetMime(hash)).ContentType);
		// Not a valid shader until shader metadata has been stored, as checked again at the end.
		Assert.False(await cloud.Assets.IsValidShader(hash));

		IAssetMetadata[] stored = [new BitmapMetadata { AssetIdentifier = hash }, new CubemapMetadata { AssetIdentifier = hash }, new VolumeMetadata { AssetIdentifier = hash },
			new MeshMetadata { AssetIdentifier = hash }, new ShaderMetadata { AssetIdentifier = hash }, new GaussianSplatMetadata { AssetIdentifier = hash }];
		foreach (var metadata in stored)
			Assert.True((await cloud.Assets.StoreAssetMetadata(metadata)).IsOK);
		// Pairs each variant type with the array by position, so the array must follow the enum's
		// order.
		foreach (var (type, metadata) in Enum.GetValues<AssetVariantType>().Zip(stored))
		{
			var read = (await cloud.Assets.GetAssetMetadata(type, hash)).Entity;
			Assert.IsType(metadata.GetType(), read);
			Assert.Equal(hash, read.AssetIdentifier);
		}
		var batch = new MetadataBatchQuery<MeshMetadata>(cloud);
		// A batch query returns the metadata for a known hash and null for an unknown one.
		var (known, unknown) = (batch.Request(hash), batch.Request(NewAsset(1).Hash));
		Assert.Equal(hash, (await known).AssetIdentifier);
		Assert.Null(await unknown);
		Assert.True(await cloud.Assets.IsValidShader(hash));

		var path = Path.GetTempFileName();
		await File.WriteAllBytesAsync(path, bytes);
		var thumbnail = await cloud.Assets.UploadThumbnail(path, "S-session");
		Assert.True(thumbnail.IsOK, thumbnail.Content);
		// The thumbnail is stored and served back unchanged.
		Assert.Equal(bytes, await Http.GetByteArrayAsync(cloud.Assets.ThumbnailToHttp(thumbnail.Entity)));
	}

	// I4: a requested variant is queued, computed by a worker holding the message, uploaded and reported
	[Fact]
	public async Task VariantRequestGoesThroughTheComputationQueue()
	{
		var cloud = await fixture.NewUser();
		var (bytes, hash) = NewAsset(1000);
		Assert.True((await Upload(cloud, bytes, hash)).IsOK);
		// The variant is not computed yet, so none is returned and the request is queued.
		Assert.Empty((await cloud.Assets.RequestAssetVariant(hash, new Texture2DVariantDescriptor { VariantIdentifier = "v1" })).Entity);

		var task = (await cloud.Assets.GetAssetComputationTask()).Entity;
		Assert.Equal((hash, "v1", AssetVariantEntityType.BitmapVariant), (task.Object.AssetSignature, task.Object.VariantId, task.Object.EntityType));
		var receipt = task.PopReceipt;
		// Extending the task gives it a new pop receipt.
		Assert.True((await cloud.Assets.ExtendAssetComputationTask(task)).IsOK);
		Assert.NotEqual(receipt, task.PopReceipt);

		var variant = NewAsset(700).Bytes;
		// The worker uploads the computed variant under the asset's hash and the variant id.
		Assert.True((await Upload(cloud, variant, hash, "v1")).IsOK);
		Assert.True((await cloud.Assets.FinishVariantComputation(hash, "v1")).IsOK);
		Assert.True((await cloud.Assets.FinishAssetComputation(task)).IsOK);
		// After the task is finished, the queue is empty.
		Assert.Null((await cloud.Assets.GetAssetComputationTask()).Entity);
		// A variant's signature is the asset hash, an ampersand and the variant id.
		Assert.Equal([hash + "&v1"], (await cloud.Assets.GetAvailableVariants(hash)).Entity);
		Assert.Equal(variant, await Http.GetByteArrayAsync(Url(cloud, hash + "&v1")));
	}

	// P: database URIs, legacy (short) signatures, the HTTP mapping and the config's tags
	[Fact]
	public void DatabaseUrlHelpersAndLegacySignatures()
	{
		var config = fixture.Config();
		((HttpAssetInterface)config.Assets).VideoEndpoint = "http://127.0.0.1:1/video/";
		var assets = fixture.NewCloud(config).Assets;
		// 64 characters, the length of a hex SHA-256 signature.
		var hash = new string('a', 64);
		var url = assets.GenerateURLWithExtension(hash, "png");
		Assert.Equal(new Uri($"belladb:///{hash}.png"), url);
		Assert.Equal(hash, assets.DBSignature(url, out var extension));
		Assert.Equal(".png", extension);
		var withQuery = new Uri($"belladb:///{hash}.png?v=1");
		// Filtering drops the extension but keeps the query.
		Assert.Equal(new Uri($"belladb:///{hash}?v=1"), assets.FilterDatabaseURL(withQuery));
		Assert.Equal(("v=1", $"{hash}.png?v=1"), (assets.DBQuery(withQuery), assets.DBFilename(withQuery)));
		// The HTTP address drops both the extension and the query.
		Assert.Equal(new Uri($"{fixture.BaseUrl}/db/{hash}"), assets.DBToHttp(withQuery, DB_Endpoint.Default));
		Assert.Equal(new Uri($"http://127.0.0.1:1/video/{hash}"), assets.DBToHttp(url, DB_Endpoint.Video));
		// A bare scheme and a non-database scheme are both invalid.
		Assert.Equal((true, false, false), (assets.IsValidDBUri(url.ToString()), assets.IsValidDBUri("belladb:///"), assets.IsValidDBUri($"https://host/{hash}")));
		Assert.Throws<ArgumentException>(() => assets.DBSignature(new Uri($"https://host/{hash}")));
		// ignoreScheme reads the signature from the path whatever the scheme.
		Assert.Equal(hash, assets.DBSignature(new Uri($"https://host/{hash}"), ignoreScheme: true));

		var legacy = new Uri("belladb:///oldSignature.png");
		Assert.Equal((false, true), (assets.IsLegacyDB(url), assets.IsLegacyDB(legacy)));
		// A short signature is still returned from the path as it stands.
		Assert.Equal("oldSignature", assets.DBSignature(legacy));

		// The "$type" value picks the concrete asset interface when the config is read from JSON.
		var read = JsonSerializer.Deserialize<BellaRiaConfig>("""{"assets": {"$type": "azure", "assetsEndpoint": "http://127.0.0.1:1/blobs/"}}""").Assets;
		Assert.Equal("http://127.0.0.1:1/blobs/", Assert.IsType<AzureAssetInterface>(read).AssetsEndpoint);
	}
}
