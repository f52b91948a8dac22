/*
 * Records (Cloud.Records): fetch a record (answered from a short-lived cache when allowed), many
 * records at once, search them, walk an owner's folders, store a record (and learn which of its
 * assets the service lacks), and read the owner's record audit log. A record lives at {users|groups}/{ownerId}/records/{recordId}; a folder is a
 * record of type "directory" whose content has the path "{its path}/{its name}".
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

namespace BellaRia.Base;

public class RecordsManager : BellaRiaModule
{
	private static readonly TimeSpan CACHE_LIFETIME = TimeSpan.FromMinutes(1);
	private const char PATH_SEPARATOR = '/';
	private const int AUDIT_PAGE_SIZE = 100;

	// Kept as JSON, so a caller that changes a record it got does not change the cached one.
	private readonly Dictionary<string, (DateTime time, string json)> _cache = new();

	public RecordsManager(BellaRiaInterface cloud) : base(cloud)
	{
	}

	private string RecordsPath(string ownerId) => $"{Cloud.GetOwnerPath(ownerId)}/{ownerId}/records";

	private static string RecordKey<R>(string ownerId, string recordId) => $"{typeof(R).FullName}|{ownerId}|{recordId}";

	private bool TryGetCached<T>(string key, out T entity) where T : class
	{
		string json = null;
		lock (_cache)
		{
			if (_cache.TryGetValue(key, out var kept) && DateTime.UtcNow - kept.time < CACHE_LIFETIME)
				json = kept.json;
		}
		entity = json == null ? null : JsonSerializer.Deserialize<T>(json);
		return entity != null;
	}

	private void Cache<T>(string key, T entity)
	{
		var json = JsonSerializer.Serialize(entity);
		lock (_cache)
			_cache[key] = (DateTime.UtcNow, json);
	}

	private void CacheRecord<R>(R record) where R : class, IRecord, new()
	{
		Cache(RecordKey<R>(record.OwnerId, record.RecordId), record);
	}

	public async Task<CloudResult<R>> GetRecord<R>(string ownerId, string recordId, bool allowCachedResult = true) where R : class, IRecord, new()
	{
		var key = RecordKey<R>(ownerId, recordId);
		if (allowCachedResult && TryGetCached(key, out R cached))
			return new CloudResult<R>(cached, HttpStatusCode.OK);
		var result = await Api.GET<R>($"{RecordsPath(ownerId)}/{Uri.EscapeDataString(recordId)}").ConfigureAwait(false);
		if (result.IsOK)
			Cache(key, result.Entity);
		return result;
	}

	/// <summary>
	/// The records of the given ids that exist and the caller may read, in one request.
	/// </summary>
	public async Task<CloudResult<List<R>>> GetRecords<R>(List<RecordId> ids) where R : class, IRecord, new()
	{
		var result = await Api.POST<List<R>>("records/batch", ids).ConfigureAwait(false);
		if (result.IsOK)
		{
			foreach (var record in result.Entity)
				CacheRecord(record);
		}
		return result;
	}

	/// <summary>
	/// One page of a search (parameters.Offset and parameters.Count); RecordSearch pages through it.
	/// </summary>
	public async Task<CloudResult<SearchResults<R>>> FindRecords<R>(SearchParameters parameters, bool allowCachedResult = false) where R : class, IRecord, new()
	{
		var key = typeof(R).FullName + "|search|" + JsonSerializer.Serialize(parameters);
		if (allowCachedResult && TryGetCached(key, out SearchResults<R> cached))
			return new CloudResult<SearchResults<R>>(cached, HttpStatusCode.OK);
		var result = await Api.POST<SearchResults<R>>("records/search", parameters).ConfigureAwait(false);
		if (result.IsOK)
			Cache(key, result.Entity);
		return result;
	}

	/// <summary>
	/// The records in the folder at path and, depth first, in every folder below it.
	/// </summary>
	public async IAsyncEnumerable<R> GetRecordsInHierarchy<R>(string ownerId, string path) where R : Record, new()
	{
		var result = await Api.GET<List<R>>($"{RecordsPath(ownerId)}?path={Uri.EscapeDataString(path)}").ConfigureAwait(false);
		if (!result.IsOK)
			throw new Exception($"Could not list the records of {ownerId} in {path}: {result}");
		foreach (var record in result.Entity)
		{
			yield return record;
			if (record.RecordType == RecordTypes.DIRECTORY)
			{
				await foreach (var child in GetRecordsInHierarchy<R>(ownerId, path + PATH_SEPARATOR + record.Name).ConfigureAwait(false))
					yield return child;
			}
		}
	}

	/// <summary>
	/// Stores the record. The service answers with the stored record and its new version, or fails
	/// with "Conflict" when the record's global version is not the stored one, or with "Out of
	/// space" when the owner's storage cannot take it.
	/// </summary>
	public async Task<CloudResult<R>> UpsertRecord<R>(R record) where R : class, IRecord, new()
	{
		var result = await Api.PUT<R>($"{RecordsPath(record.OwnerId)}/{Uri.EscapeDataString(record.RecordId)}", record).ConfigureAwait(false);
		if (result.IsOK)
			CacheRecord(result.Entity);
		return result;
	}

	/// <summary>
	/// The record's new asset manifest compared with the stored record's: per asset whether it is
	/// added, unchanged or removed, and whether the service holds its bytes.
	/// </summary>
	public Task<CloudResult<List<AssetDiff>>> GetAssetDiff<R>(R record) where R : Record, new()
	{
		return Api.POST<List<AssetDiff>>($"{RecordsPath(record.OwnerId)}/{Uri.EscapeDataString(record.RecordId)}/assetDiff", record.AssetManifest);
	}

	/// <summary>
	/// The owner's record audit log, oldest entry first, fetched a page at a time.
	/// </summary>
	public async IAsyncEnumerable<RecordAuditInfo> EnumerateRecordAuditLog(string ownerId)
	{
		for (int offset = 0; ; offset += AUDIT_PAGE_SIZE)
		{
			var result = await Api.GET<List<RecordAuditInfo>>($"{RecordsPath(ownerId)}/audit?offset={offset}&count={AUDIT_PAGE_SIZE}").ConfigureAwait(false);
			if (!result.IsOK)
				throw new Exception($"Could not read the record audit log of {ownerId}: {result}");
			foreach (var entry in result.Entity)
				yield return entry;
			if (result.Entity.Count < AUDIT_PAGE_SIZE)
				yield break;
		}
	}
}
