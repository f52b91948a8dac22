/*
 * Pages through a record search: EnsureResults asks Cloud.Records.FindRecords for further pages
 * (Offset = results taken so far, Count = the batch size) until enough records are held or the
 * search has no more. A record that shows up again on a later page (it moved while paging) is
 * kept once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BellaRia.Base;

public class RecordSearch<R> where R : class, IRecord, new()
{
	private readonly SearchParameters _parameters;
	private readonly BellaRiaInterface _cloud;
	private readonly bool _allowCachedResult;
	private readonly HashSet<(string, string)> _held = new();
	private int _offset;

	public List<R> Records { get; } = new List<R>();

	public bool HasMoreResults { get; private set; } = true;

	public RecordSearch(SearchParameters parameters, BellaRiaInterface cloud, bool allowCachedResult)
	{
		_parameters = parameters;
		_cloud = cloud;
		_allowCachedResult = allowCachedResult;
	}

	/// <summary>
	/// Fetches pages of batch records until count records are held or there are no more. A failed
	/// page, or running past timeout, ends the call: with throwOnInfraError it throws, otherwise it
	/// returns with what it has. processPendingChanges is taken for the callers' sake: this client
	/// keeps no pending record changes to merge into the results.
	/// </summary>
	public async Task EnsureResults(int count, int batch, bool throwOnInfraError = false, int processPendingChanges = 0, TimeSpan? timeout = null)
	{
		var deadline = timeout.HasValue ? DateTime.UtcNow + timeout.Value : DateTime.MaxValue;
		while (Records.Count < count && HasMoreResults)
		{
			if (DateTime.UtcNow > deadline)
			{
				if (throwOnInfraError)
					throw new TimeoutException($"Record search did not reach {count} results in {timeout}");
				return;
			}

			_parameters.Offset = _offset;
			_parameters.Count = batch;
			var result = await _cloud.Records.FindRecords<R>(_parameters, _allowCachedResult).ConfigureAwait(false);
			if (!result.IsOK)
			{
				if (throwOnInfraError)
					throw new Exception($"Record search failed: {result}");
				return;
			}

			_offset += result.Entity.Records.Count;
			foreach (var record in result.Entity.Records)
			{
				if (_held.Add((record.OwnerId, record.RecordId)))
					Records.Add(record);
			}
			HasMoreResults = result.Entity.HasMoreResults && result.Entity.Records.Count > 0;
		}
	}
}
