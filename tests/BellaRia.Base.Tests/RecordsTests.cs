/*
 * Tests records across two clouds. A second CloudFixture is started inside the test, and records
 * with assets are stored in the shared cloud. They are copied through CloudAccountDataStore into
 * the other cloud, where they are fetched, batched, searched, listed by folder and audited. Store,
 * UploadAsset and All are the helpers for these steps, and VersionRules checks version comparison
 * without a server.
 */
using System.Security.Cryptography;
using Xunit;

namespace BellaRia.Base.Tests;

[Collection("cloud")]
public class RecordsTests
{
	readonly CloudFixture fixture;

	public RecordsTests(CloudFixture fixture)
	{
		this.fixture = fixture;
	}

	static async Task<Record> Store(BellaRiaInterface cloud, string id, string path, string type = RecordTypes.OBJECT, string name = null, params DBAsset[] assets)
	{
		// A new record starts at global version 0 and local version 1, last modified by its owner,
		// and its Name defaults to its id.
		var record = new Record { OwnerId = cloud.CurrentUserID, RecordId = id, Name = name ?? id, Path = path, RecordType = type, AssetManifest = [.. assets], Version = new RecordVersion(0, 1, cloud.CurrentUserID, "M-test") };
		var stored = await cloud.Records.UpsertRecord(record);
		Assert.True(stored.IsOK, stored.Content);
		return stored.Entity;
	}

	static async Task<DBAsset> UploadAsset(BellaRiaInterface cloud, int size)
	{
		var bytes = RandomNumberGenerator.GetBytes(size);
		// An asset is keyed by the lowercase hex SHA-256 of its random bytes, and that hash is the
		// one used for the upload.
		var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
		var upload = await cloud.Assets.CreateStreamAssetUploadTask(cloud.CurrentUserID, hash, null, new MemoryStream(bytes)).RunUpload();
		Assert.True(upload.IsOK, upload.Content);
		return new DBAsset { Hash = hash, Bytes = size };
	}

	static async Task<List<T>> All<T>(IAsyncEnumerable<T> items)
	{
		var list = new List<T>();
		await foreach (var item in items)
			list.Add(item);
		return list;
	}

	// G2 into another cloud, then G1 there: fetched one by one and in a batch, searched page by page,
	// listed by folder, audited; a second upload is already synced, one from a stale version conflicts
	[Fact]
	public async Task RecordsMoveIntoAnotherCloudAndAreFoundThere()
	{
		// The second fixture is a separate target cloud, and it is disposed in finally even when
		// an assertion fails.
		var other = new CloudFixture();
		await other.InitializeAsync();
		try
		{
			var source = await fixture.NewUser();
			var a = await UploadAsset(source, 100_000);
			var b = await UploadAsset(source, 3_000);
			await Store(source, "R-a", "Inventory", assets: a);
			await Store(source, "R-dir", "Inventory", RecordTypes.DIRECTORY, "Stuff");
			// R-b uses asset a again, so a must be uploaded only once.
			await Store(source, "R-b", "Inventory/Stuff", assets: [a, b]);
			await Store(source, "R-c", "Inventory/Stuff");
			await Store(source, "R-d", "Elsewhere");

			var cloud = await other.NewUser();
			var me = cloud.CurrentUserID;
			var from = new CloudAccountDataStore(source);
			var to = new CloudAccountDataStore(cloud);
			long bytes = 0;
			int uploaded = 0;
			var callbacks = new RecordStatusCallbacks { BytesUploaded = n => bytes += n, AssetUploaded = () => uploaded++, MigrationStarted = _ => { }, MigrationFinished = _ => { } };
			var records = await All(from.GetRecords(source.CurrentUserID, null));
			foreach (var record in records)
				Assert.Equal(RecordStoreResult.Stored, (await to.StoreRecord(record, from, callbacks, false)).result);
			// Each distinct asset is uploaded once, so the total is 100000 + 3000 = 103000 bytes,
			// even though a is listed by two records.
			Assert.Equal((2, a.Bytes + b.Bytes), (uploaded, bytes));
			Assert.Equal(a.Bytes + b.Bytes, (await cloud.Storage.GetStorage(me)).Entity.UsedBytes);

			var stored = (await cloud.Records.GetRecord<Record>(me, "R-b", allowCachedResult: false)).Entity;
			// The owner is rewritten to the target user and the path is kept; global version 1 and
			// both assets are expected after the copy.
			Assert.Equal((me, "Inventory/Stuff", 1, 2), (stored.OwnerId, stored.Path, stored.Version.GlobalVersion, stored.AssetManifest.Count));
			var batch = new RecordBatchQuery<Record>(cloud);
			// The three requests run together, and the missing id gives null instead of an error.
			var fetched = await Task.WhenAll(new[] { "R-a", "R-c", "R-missing" }.Select(id => batch.Request(new RecordId(me, id))));
			Assert.Equal(["R-a", "R-c", null], fetched.Select(r => r?.RecordId));

			var search = new RecordSearch<Record>(new SearchParameters { ByOwner = me, Private = true, SortBy = SearchSortParameter.Name }, cloud, false);
			// This call returns four records sorted by Name. R-dir is named Stuff, so it sorts
			// after R-d and arrives only with the next call.
			await search.EnsureResults(3, 2);
			Assert.Equal(["R-a", "R-b", "R-c", "R-d"], search.Records.Select(r => r.RecordId));
			Assert.True(search.HasMoreResults);
			await search.EnsureResults(10, 2);
			Assert.Equal(5, search.Records.Count);
			Assert.False(search.HasMoreResults);

			// The listing from Inventory includes the folder record and records under
			// Inventory/Stuff, but not those under Elsewhere.
			Assert.Equal(["R-a", "R-dir", "R-b", "R-c"], (await All(cloud.Records.GetRecordsInHierarchy<Record>(me, "Inventory"))).Select(r => r.RecordId));
			// There is one audit entry for each of the five stored records.
			Assert.Equal(5, (await All(to.GetRecordAuditLog(me))).Count);

			// Storing the same unchanged version again reports AlreadyExists.
			Assert.Equal(RecordStoreResult.AlreadyExists, (await to.StoreRecord(await from.GetRecord(source.CurrentUserID, "R-a"), from, callbacks, false)).result);
			var changed = (await cloud.Records.GetRecord<Record>(me, "R-a")).Entity;
			changed.Name = "Changed at the target";
			Assert.True((await cloud.Records.UpsertRecord(changed)).IsOK);
			// Once the target copy has changed, the source copy is stale and is refused with a
			// Conflict; the target edit adds the sixth audit entry.
			var stale = await to.StoreRecord(await from.GetRecord(source.CurrentUserID, "R-a"), from, callbacks, false);
			Assert.Equal(RecordStoreResult.Error, stale.result);
			Assert.Contains("Conflict", stale.error);
			Assert.Equal(6, (await All(to.GetRecordAuditLog(me))).Count);
		}
		finally
		{
			await other.DisposeAsync();
		}
	}

	[Fact]
	public void VersionRules()
	{
		var record = new Record { Version = new RecordVersion(3, 7, "U-a", "M-1") };
		Assert.True(RecordHelper.IsSameVersion(record.Version, new RecordVersion(3, 7, "U-a", "M-1")));
		// Raises the local version by one and records the new machine and user; the global version
		// stays the same.
		record.IncrementLocalVersion("M-2", "U-b");
		Assert.Equal((3, 8, "U-b", "M-2"), (record.Version.GlobalVersion, record.Version.LocalVersion, record.Version.LastModifyingUserId, record.Version.LastModifyingMachineId));
		// IsSameVersion also compares the machine id and the global version, so a difference in
		// either gives false.
		Assert.False(RecordHelper.IsSameVersion(record.Version, new RecordVersion(3, 8, "U-b", "M-1")));
		Assert.False(RecordHelper.IsSameVersion(record.Version, new RecordVersion(4, 8, "U-b", "M-2")));
	}
}
