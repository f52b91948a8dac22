/*
 * Stand-in of the cloud service: records (jobs.md G1, G2). For an owner under users/ or groups/,
 * whose records only the owner (of a group: its members) reaches:
 * - GET {owner}/records/{recordId}; GET {owner}/records?path=P (the records in the folder P);
 *   GET {owner}/records/audit?offset=&count= (the owner's audit log, oldest first)
 * - PUT {owner}/records/{recordId} (body Record): a record already kept must come with its kept
 *   global version, else 409 "Conflict"; the stored record gets that version + 1, the caller as
 *   last modifier unless the body names one, and the time as its last modification. Stored assets
 *   of its manifest that the owner does not hold yet become the owner's and count against its
 *   storage (AssetState.cs): past the quota it is 403 "Out of space". Every store adds an audit
 *   entry with what the record was before.
 * - POST {owner}/records/{recordId}/assetDiff (body the new manifest, List<DBAsset>): per asset
 *   whether it is Added to or Unchanged in the kept record's manifest, or Removed from it, and
 *   whether the service holds its bytes (isUploaded); the ones not held are to be uploaded.
 * - POST records/batch (body List<RecordId>): the ones kept that the caller reaches.
 * - POST records/search (body SearchParameters): byOwner and private are needed (the stand-in
 *   keeps no published records); sorted by creation date, last update date or name, filtered by
 *   minDate/maxDate on the sorted date, paged by offset and count (default 100).
 */
using BellaRia.Base;
using static CloudServer.Auth;

namespace CloudServer;

public static class RecordsEndpoints
{
	public static void MapRecordsEndpoints(this WebApplication app)
	{
		foreach (var owners in new[] { "users", "groups" })
		{
			app.MapGet($"/{owners}/{{ownerId}}/records/{{recordId}}", (HttpContext c, string ownerId, string recordId) => c.Locked(s =>
			{
				if (!s.ActsFor(c.Me().Id, ownerId))
					return Err(403, "Only the owner reaches its records");
				return s.Records.TryGetValue((ownerId, recordId), out var record) ? Ok(record) : Err(404, "No such record");
			})).NeedsUser();

			app.MapGet($"/{owners}/{{ownerId}}/records", (HttpContext c, string ownerId, string? path) => c.Locked(s =>
			{
				if (path == null)
					return Err(400, "path is missing");
				if (!s.ActsFor(c.Me().Id, ownerId))
					return Err(403, "Only the owner reaches its records");
				return Ok(s.Records.Values.Where(r => r.OwnerId == ownerId && r.Path == path).OrderBy(r => r.Name).ToList());
			})).NeedsUser();

			app.MapGet($"/{owners}/{{ownerId}}/records/audit", (HttpContext c, string ownerId, int? offset, int? count) => c.Locked(s =>
			{
				if (!s.ActsFor(c.Me().Id, ownerId))
					return Err(403, "Only the owner reads its audit log");
				return Ok(s.RecordAudit.Where(e => e.OwnerId == ownerId).Skip(Math.Max(0, offset ?? 0)).Take(count ?? 100).ToList());
			})).NeedsUser();

			app.MapPut($"/{owners}/{{ownerId}}/records/{{recordId}}", async (HttpContext c, string ownerId, string recordId) =>
			{
				var record = await c.Read<Record>();
				if (record == null || record.OwnerId != ownerId || record.RecordId != recordId)
					return Err(400, "The record's owner and id must be those of the URL");
				if (!RecordHelper.IsValidRecordID(recordId))
					return Err(400, "Invalid record id");
				return c.Locked(s => Store(s, c.Me().Id, record));
			}).NeedsUser();

			app.MapPost($"/{owners}/{{ownerId}}/records/{{recordId}}/assetDiff", async (HttpContext c, string ownerId, string recordId) =>
			{
				var manifest = await c.Read<List<DBAsset>>();
				if (manifest == null || manifest.Any(a => a?.Hash == null))
					return Err(400, "Send the record's asset manifest");
				return c.Locked(s =>
				{
					if (!s.ActsFor(c.Me().Id, ownerId))
						return Err(403, "Only the owner stores its records");
					var kept = s.Records.GetValueOrDefault((ownerId, recordId))?.AssetManifest ?? [];
					AssetDiff Diff(DBAsset a, AssetDiff.Diff state) => new() { Hash = a.Hash, Bytes = a.Bytes, State = state, IsUploaded = s.StoredAssets.ContainsKey(a.Hash) };
					return Ok(manifest.DistinctBy(a => a.Hash).Select(a => Diff(a, kept.Any(k => k.Hash == a.Hash) ? AssetDiff.Diff.Unchanged : AssetDiff.Diff.Added))
						.Concat(kept.Where(k => manifest.All(a => a.Hash != k.Hash)).Select(k => Diff(k, AssetDiff.Diff.Removed))).ToList());
				});
			}).NeedsUser();
		}

		app.MapPost("/records/batch", async (HttpContext c) =>
		{
			var ids = await c.Read<List<RecordId>>();
			if (ids == null || ids.Any(id => id?.OwnerId == null || id.Id == null))
				return Err(400, "Send record ids with ownerId and id");
			return c.Locked(s => Ok(ids.Where(id => s.ActsFor(c.Me().Id, id.OwnerId))
				.Select(id => s.Records.GetValueOrDefault((id.OwnerId, id.Id))).OfType<Record>().ToList()));
		}).NeedsUser();

		app.MapPost("/records/search", async (HttpContext c) =>
		{
			var p = await c.Read<SearchParameters>();
			if (p?.ByOwner == null || !p.Private)
				return Err(400, "The stand-in keeps private records only: search with byOwner and private");
			Func<Record, DateTime> date = r => p.SortBy == SearchSortParameter.CreationDate ? r.CreationTime : r.LastModificationTime;
			Func<Record, object> key = p.SortBy switch
			{
				SearchSortParameter.CreationDate or SearchSortParameter.LastUpdateDate => r => date(r),
				SearchSortParameter.Name => r => r.Name ?? "",
				_ => null!,
			};
			if (key == null)
				return Err(400, $"The stand-in does not sort by {p.SortBy}");
			return c.Locked(s =>
			{
				if (!s.ActsFor(c.Me().Id, p.ByOwner))
					return Err(403, "Only the owner searches its records");
				var found = s.Records.Values.Where(r => r.OwnerId == p.ByOwner && (p.MinDate == null || date(r) >= p.MinDate) && (p.MaxDate == null || date(r) <= p.MaxDate));
				var sorted = (p.SortDirection == SearchSortDirection.Descending ? found.OrderByDescending(key) : found.OrderBy(key)).ThenBy(r => r.RecordId, StringComparer.Ordinal).ToList();
				int offset = Math.Max(0, p.Offset), count = p.Count > 0 ? p.Count : 100;
				return Ok(new SearchResults<Record>(sorted.Skip(offset).Take(count).ToList(), offset + count < sorted.Count));
			});
		}).NeedsUser();
	}

	static IResult Store(State s, string me, Record record)
	{
		if (!s.OwnerExists(record.OwnerId))
			return Err(404, "No such owner");
		if (!s.ActsFor(me, record.OwnerId))
			return Err(403, "Only the owner stores its records");
		var existing = s.Records.GetValueOrDefault((record.OwnerId, record.RecordId));
		if (existing != null && existing.Version.GlobalVersion != record.Version.GlobalVersion)
			return Err(409, $"Conflict: the record is at version {existing.Version.GlobalVersion}, the upload was made from {record.Version.GlobalVersion}");
		var newAssets = (record.AssetManifest ?? []).Select(a => a.Hash).Distinct(StringComparer.OrdinalIgnoreCase)
			.Select(h => s.StoredAssets.GetValueOrDefault(h)).OfType<StoredAsset>().Where(a => !a.Owners.Contains(record.OwnerId)).ToList();
		var added = newAssets.Sum(a => a.Bytes.LongLength);
		var storage = s.AssetOwnerStorage(record.OwnerId)!;
		if (added > 0 && storage.UsedBytes + added > storage.QuotaBytes)
			return Err(403, $"Out of space: {storage.UsedBytes} of {storage.QuotaBytes} bytes used, the record adds {added}");

		var now = DateTime.UtcNow;
		var v = record.Version;
		record.Version = new RecordVersion(v.GlobalVersion + 1, v.LocalVersion, v.LastModifyingUserId ?? me, v.LastModifyingMachineId);
		record.CreationTime = existing?.CreationTime ?? (record.CreationTime == default ? now : record.CreationTime);
		record.LastModificationTime = now;
		s.Records[(record.OwnerId, record.RecordId)] = record;
		foreach (var asset in newAssets)
			asset.Owners.Add(record.OwnerId);
		s.AddUsage(record.OwnerId, added, IdUtil.GetOwnerType(record.OwnerId) == OwnerType.Group ? me : null);
		s.RecordAudit.Add(new RecordAuditInfo
		{
			OwnerId = record.OwnerId,
			RecordId = record.RecordId,
			Operation = RecordOperation.Update,
			Timestamp = now,
			ModifyingTime = now,
			ModifyingUserId = me,
			ModifyingMachineId = record.Version.LastModifyingMachineId,
			OriginalName = existing?.Name,
			OriginalPath = existing?.Path,
			OriginalAssetURL = existing?.AssetURI,
			OriginalGlobalVersion = existing?.Version.GlobalVersion ?? 0,
			OriginalLocalVersion = existing?.Version.LocalVersion ?? 0,
			OriginalModifyingUserId = existing?.Version.LastModifyingUserId,
			OriginalModifyingMachineId = existing?.Version.LastModifyingMachineId,
		});
		return Ok(record);
	}
}
