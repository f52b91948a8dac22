/*
 * Uploads (syncs) a record with its assets. RunUpload prepares the record (PrepareRecord) and its
 * files (PrepareFilesForUpload), asks the service which assets of the record's manifest it lacks,
 * reads each of them (ReadFile) and uploads it through Cloud.Assets, then stores the record. A
 * version conflict fails with the service's "Conflict" reason unless ForceConflictSync, which
 * stores the record over the service's version; a full storage fails with "Out of space". The
 * outcome is in Failed, FailReason and WasAlreadySynced; the stored record goes to
 * StoreSyncedRecord.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace BellaRia.Base;

public abstract class RecordUploadTaskBase<R> where R : Record, new()
{
	private const string MIGRATION_SUFFIX = " (migrated)";

	private readonly bool _appendMigrationSuffix;

	public BellaRiaInterface Cloud { get; }
	public R Record { get; private set; }

	/// <summary>
	/// On a version conflict, store the record over the service's version instead of failing.
	/// </summary>
	public bool ForceConflictSync { get; set; }

	public bool Failed { get; private set; }
	public string FailReason { get; private set; }
	public bool WasAlreadySynced { get; private set; }
	public string StageDescription { get; private set; } = "Waiting";

	public event Action<AssetDiff> AssetToUploadAdded;
	public event Action<long> BytesUploadedAdded;
	public event Action AssetUploaded;
	public event Action<string> AssetMissing;

	/// <param name="appendMigrationSuffix">A record that was migrated gets MIGRATION_SUFFIX after its name.</param>
	protected RecordUploadTaskBase(BellaRiaInterface cloud, R record, bool appendMigrationSuffix = true)
	{
		Cloud = cloud;
		Record = record;
		_appendMigrationSuffix = appendMigrationSuffix;
	}

	/// <summary>
	/// Where the bytes of the asset of this signature (hash) come from; null when they are missing.
	/// </summary>
	protected abstract ValueTask<AssetData?> ReadFile(string signature);

	protected abstract Task<bool> PrepareFilesForUpload(CancellationToken cancellationToken);

	protected abstract Task<bool> PrepareRecord(CancellationToken cancellationToken);

	protected abstract Task StoreSyncedRecord(R record);

	private void Fail(string reason)
	{
		Failed = true;
		FailReason = reason;
	}

	public async Task RunUpload(CancellationToken cancellationToken)
	{
		StageDescription = "Preparing the record";
		if (!await PrepareRecord(cancellationToken).ConfigureAwait(false))
		{
			Fail("Preparing the record failed");
			return;
		}
		if (_appendMigrationSuffix && Record.MigrationMetadata != null && Record.Name?.EndsWith(MIGRATION_SUFFIX) == false)
			Record.Name += MIGRATION_SUFFIX;

		StageDescription = "Preparing the files";
		if (!await PrepareFilesForUpload(cancellationToken).ConfigureAwait(false))
		{
			Fail("Preparing the files failed");
			return;
		}

		// The service already holds this upload when it has the record at this version, or at the
		// version a store of it gave (a store raises the global version by one).
		StageDescription = "Comparing with the stored record";
		var stored = await Cloud.Records.GetRecord<R>(Record.OwnerId, Record.RecordId, allowCachedResult: false).ConfigureAwait(false);
		if (stored.IsOK)
		{
			var version = Record.Version;
			if (RecordHelper.IsSameVersion(stored.Entity.Version, version)
				|| RecordHelper.IsSameVersion(stored.Entity.Version, new RecordVersion(version.GlobalVersion + 1, version.LocalVersion, version.LastModifyingUserId, version.LastModifyingMachineId)))
			{
				WasAlreadySynced = true;
				StageDescription = "Already synced";
				await StoreSyncedRecord(stored.Entity).ConfigureAwait(false);
				return;
			}
		}
		else if (stored.State != HttpStatusCode.NotFound)
		{
			Fail($"Could not read the stored record: {stored.Content ?? stored.State.ToString()}");
			return;
		}

		if (Record.AssetManifest?.Count > 0 && !await UploadMissingAssets(cancellationToken).ConfigureAwait(false))
			return;

		StageDescription = "Storing the record";
		var result = await Cloud.Records.UpsertRecord(Record).ConfigureAwait(false);
		if (result.State == HttpStatusCode.Conflict && ForceConflictSync)
		{
			StageDescription = "Storing the record over the conflicting one";
			var current = await Cloud.Records.GetRecord<R>(Record.OwnerId, Record.RecordId, allowCachedResult: false).ConfigureAwait(false);
			if (current.IsOK)
			{
				var version = Record.Version;
				Record.Version = new RecordVersion(current.Entity.Version.GlobalVersion, version.LocalVersion, version.LastModifyingUserId, version.LastModifyingMachineId);
				result = await Cloud.Records.UpsertRecord(Record).ConfigureAwait(false);
			}
		}
		if (!result.IsOK)
		{
			Fail(result.Content ?? result.State.ToString());
			return;
		}

		Record = result.Entity;
		StageDescription = "Stored";
		await StoreSyncedRecord(Record).ConfigureAwait(false);
	}

	private async Task<bool> UploadMissingAssets(CancellationToken cancellationToken)
	{
		StageDescription = "Finding the assets to upload";
		var diff = await Cloud.Records.GetAssetDiff(Record).ConfigureAwait(false);
		if (!diff.IsOK)
		{
			Fail($"Could not find the assets to upload: {diff.Content ?? diff.State.ToString()}");
			return false;
		}

		var toUpload = diff.Entity.Where(a => a.State != AssetDiff.Diff.Removed && a.IsUploaded == false).ToList();
		foreach (var asset in toUpload)
			AssetToUploadAdded?.Invoke(asset);

		foreach (var asset in toUpload)
		{
			cancellationToken.ThrowIfCancellationRequested();
			StageDescription = $"Reading asset {asset.Hash}";
			var data = await ReadFile(asset.Hash).ConfigureAwait(false);
			if (data == null)
			{
				// The record is stored all the same; the asset stays missing.
				AssetMissing?.Invoke(asset.Hash);
				continue;
			}

			StageDescription = $"Uploading asset {asset.Hash}";
			var upload = Cloud.Assets.CreateURLAssetUploadTask(Record.OwnerId, asset.Hash, null, data.URL, bytes: asset.Bytes);
			var uploaded = await upload.RunUpload(cancellationToken).ConfigureAwait(false);
			if (!uploaded.IsOK)
			{
				Fail($"Uploading asset {asset.Hash} failed: {uploaded.Content ?? uploaded.State.ToString()}");
				return false;
			}
			BytesUploadedAdded?.Invoke(asset.Bytes);
			AssetUploaded?.Invoke();
		}
		return true;
	}
}
