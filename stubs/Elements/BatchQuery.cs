// Stands in for the maker's library (Elements.Core): batching of single queries.
namespace Elements.Core;

/// <summary>
/// Collects single queries and resolves them together. The first queued query starts a timer of
/// DelaySeconds; when it fires, all queued queries are handed to RunBatch in batches of at most
/// the maximum batch size. RunBatch sets <see cref="QueryResult.result"/> of the queries it can
/// answer; queries it leaves untouched resolve to default. If RunBatch throws, every query of that
/// batch fails with the exception.
/// </summary>
public abstract class BatchQuery<Q, R>
{
	public class QueryResult
	{
		public readonly Q query;
		public R? result;

		internal readonly TaskCompletionSource<R?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

		internal QueryResult(Q query) => this.query = query;
	}

	private readonly int maxBatchSize;
	private readonly List<QueryResult> pending = new();
	private bool dispatching;

	public float DelaySeconds { get; set; }

	protected BatchQuery(int maxBatchSize, float delaySeconds)
	{
		ArgumentOutOfRangeException.ThrowIfLessThan(maxBatchSize, 1);
		this.maxBatchSize = maxBatchSize;
		DelaySeconds = delaySeconds;
	}

	/// <summary>Queues the query and completes with its result once its batch has run.</summary>
	public Task<R?> Request(Q query)
	{
		var item = new QueryResult(query);
		lock (pending)
		{
			pending.Add(item);
			if (!dispatching)
			{
				dispatching = true;
				_ = Task.Run(Dispatch);
			}
		}
		return item.completion.Task;
	}

	protected abstract Task RunBatch(List<QueryResult> batch);

	private async Task Dispatch()
	{
		await Task.Delay(TimeSpan.FromSeconds(Math.Max(0f, DelaySeconds))).ConfigureAwait(false);
		while (true)
		{
			List<QueryResult> batch;
			lock (pending)
			{
				if (pending.Count == 0)
				{
					dispatching = false;
					return;
				}
				int count = Math.Min(maxBatchSize, pending.Count);
				batch = pending.GetRange(0, count);
				pending.RemoveRange(0, count);
			}
			try
			{
				await RunBatch(batch).ConfigureAwait(false);
				foreach (var item in batch)
					item.completion.TrySetResult(item.result);
			}
			catch (Exception ex)
			{
				foreach (var item in batch)
					item.completion.TrySetException(ex);
			}
		}
	}
}
