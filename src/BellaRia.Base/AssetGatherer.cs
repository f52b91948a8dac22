/*
 * Downloads remote assets through job objects, de-duplicated by URL and run in per-category
 * queues. The non-generic base holds what every job shares: the cloud connection, the temporary
 * folder, a pool of copy buffers and a download-speed total fed by all jobs. The generic subclass
 * creates one job per URL, adds it to its category's waiting list and posts one message to that
 * category's ActionBlock. Each message runs ProcessJob, which takes the highest-priority waiting
 * job, downloads it and then drops it. The lock on the jobs dictionary guards the job map, the
 * waiting lists and the processors, while the active list has its own lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Elements.Core;

namespace BellaRia.Base;

/// <summary>
/// Manages multiple asset gatherers and parallelism.
/// </summary>
public abstract class AssetGatherer
{
    /// <summary>
    /// The default number of concurrent downloads for a AssetGatherer.
    /// </summary>
    public const int DEFAULT_CONCURRENT_DOWNLOADS = 100;

    /// <summary>
    /// The default number of maximum attempts for a GatherJob.
    /// </summary>
    public const int DEFAULT_MAX_ATTEMPTS = 5;

    /// <summary>
    /// The BellaRiaInterface from which this gatherer is gathering.
    /// </summary>
    public BellaRiaInterface Cloud { get; private set; }

    /// <summary>
    /// The temporary directory where the asset manager gathers the files before finalizing them and putting them in final locations.
    /// </summary>
    public string TemporaryPath;

    /// <summary>
    /// Buffer size in bytes for memory stream copying.
    /// </summary>
    public int BufferSize = 32 * 1024;

    /// <summary>
    /// The maximum number of attempts that each <see cref="GatherJob"/> can do.
    /// </summary>
    public int MaximumAttempts = DEFAULT_MAX_ATTEMPTS;
    /// <summary>
    /// Speed state shared by all jobs and guarded by _speedLock: bytes accumulate until at least
    /// one second has passed since _lastSpeedUpdate, and the total is then turned into a rate.
    /// </summary>
    private long _totalBytesPerSecond;
    private DateTime _lastSpeedUpdate;
    private long _speedAccumulatedBytes;

    /// <summary>
    /// Current download speed in bytes per second, loosely updated once per second.
    /// </summary>
    public long TotalBytesPerSecond
    {
        get
        {
            // Feeding zero bytes lets the rate refresh even while nothing arrives, so an idle
            // gatherer reports a falling value instead of keeping its last one.
            BytesDownloaded(0);
            return _totalBytesPerSecond;
        }
    }

    private Stack<byte[]> buffers = new Stack<byte[]>();
    private object _speedLock = new object();

    /// <summary>
    /// Creates a new AssetGatherer.
    /// </summary>
    /// <param name="cloud">The cloud that should be used for communication.</param>
    public AssetGatherer(BellaRiaInterface cloud)
    {
        if (cloud == null)
            throw new ArgumentNullException(nameof(cloud));

        Cloud = cloud;
    }

    /// <summary>
    /// Hands out a copy buffer of exactly BufferSize bytes. Pooled buffers of another size, left
    /// from before BufferSize changed, are popped and dropped until a matching one turns up; if
    /// none does, a new array is allocated.
    /// </summary>
    internal byte[] BorrowBuffer()
    {
        lock (buffers)
        {
            while (buffers.Count > 0)
            {
                var buffer = buffers.Pop();

                if (buffer.Length == BufferSize)
                    return buffer;
            }

            return new byte[BufferSize];
        }
    }

    /// <summary>
    /// Only buffers that match the current BufferSize go back into the pool, so BorrowBuffer never
    /// hands out an array of the wrong length.
    /// </summary>
    internal void ReturnBuffer(byte[] buffer)
    {
        if (buffer.Length != BufferSize)
            return;

        lock (buffers)
            buffers.Push(buffer);
    }

    /// <summary>
    /// Adds the bytes to the running count and, once a second or more has passed, turns that count
    /// into a rate and starts a new window. Example: 5,000,000 bytes accumulated over 2.5 seconds
    /// gives 2,000,000 bytes per second.
    /// </summary>
    internal void BytesDownloaded(long bytes)
    {
        lock (_speedLock)
        {
            _speedAccumulatedBytes += bytes;
            var currentTime = DateTime.UtcNow;
            var delta = currentTime - _lastSpeedUpdate;
            if (delta.TotalSeconds >= 1)
            {
                _totalBytesPerSecond = (int) (_speedAccumulatedBytes / delta.TotalSeconds);
                _lastSpeedUpdate = currentTime;
                _speedAccumulatedBytes = 0;
            }
        }
    }
}

public class AssetGatherer<G> : AssetGatherer where G : GatherJob, new()
{
    /// <summary>
    /// The number of job currently running.
    /// </summary>
    public int ActiveJobCount
    {
        get
        {
            lock (activeJobs)
                return activeJobs.Count;
        }
    }

    private Dictionary<Object, ActionBlock<object>> processors = new Dictionary<object, ActionBlock<object>>();
    private Dictionary<object, List<G>> waitingJobs = new Dictionary<object, List<G>>();
    private Dictionary<Uri, G> jobs = new Dictionary<Uri, G>();
    private List<G> activeJobs = new List<G>();

    /// <summary>
    /// Creates a new AssetGatherer.
    /// </summary>
    /// <param name="cloud">The cloud that should be used for communication.</param>
    public AssetGatherer(BellaRiaInterface cloud) : base(cloud)
    {
    }

    /// <summary>
    /// Each posted message stands for one queued job, and the message itself only names the
    /// category. The method returns without work if that category's waiting list is empty.
    /// </summary>
    private async Task ProcessJob(object category)
    {
        G job;
        List<G> categoryWaiting;
        lock (jobs)
        {
            categoryWaiting = waitingJobs[category];
            if (categoryWaiting.Count == 0)
                return;

            // Always pick the one with the highest priority first
            categoryWaiting.Sort((a, b) => -a.Priority.CompareTo(b.Priority));
            // Because the list is sorted again on every pick, priority changes made while a job
            // waits still take effect.
            job = categoryWaiting.TakeFirst();
        }

        lock (activeJobs)
            activeJobs.Add(job);

        // Failures are logged and not rethrown, so one bad job never faults the category's block
        // and later messages keep running.
        try
        {
            await job.Download().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            UniLog.Error($"Exception running {nameof(GatherJob)}: {job}\n{ex}");
        }

        // The URL is removed only after the download ends, so a Gather for the same URL while the
        // job runs gets this job back. After this point, the same URL creates a new job.
        lock (jobs)
            jobs.Remove(job.URL);

        lock (activeJobs)
            activeJobs.Remove(job);
    }

    public void SetCategoryParallelism(object category, int concurrentJobs)
    {
        SetCategoryParallelismIntern(category, concurrentJobs);
    }

    /// <summary>
    /// Replaces a category's processor. Complete stops the old block from taking new messages while
    /// it still runs those already queued, so for a while both blocks may pull from the same
    /// waiting list. The waiting list is created on first use.
    /// </summary>
    private ActionBlock<object> SetCategoryParallelismIntern(object category, int concurrentJobs)
    {
        lock (jobs)
        {
            if (processors.TryGetValue(category, out ActionBlock<object>? other))
                other.Complete();

            if (!waitingJobs.ContainsKey(category))
                waitingJobs.Add(category, new List<G>());

            ActionBlock<object> block = new ActionBlock<object>(
                ProcessJob,
                new ExecutionDataflowBlockOptions
                {
                    // Process given number of requests per kind of constraint in parallel
                    MaxDegreeOfParallelism = concurrentJobs,
                    EnsureOrdered = true,
                });

            processors[category] = block;

            return block;
        }
    }

    /// <summary>
    /// Gathers specified URL to a local file.
    /// </summary>
    /// <param name="url">Remote resource to gather</param>
    /// <param name="priority">Priority for this gather job</param>
    /// <param name="initialize">Additional configuration for created gather job</param>
    /// <returns>Gather job that should allow tracking the progress of the job and get the result of the operation</returns>
    public G Gather(Uri url, float priority = 0, Action<G>? initialize = null)
    {
        // Avoid code executing while we are clearing jobs
        lock (jobs)
        {
            // A URL that is already known returns its existing job unchanged, and the priority and
            // initialize arguments of this call are ignored.
            if (jobs.TryGetValue(url, out G? job))
                return job;

            // Create the job
            job = new G();
            job.Initialize(this, url);
            job.Priority = priority;
            // initialize runs before CategoryKey is read, so it can set state that a subclass uses
            // to choose the category.
            initialize?.Invoke(job);

            // Get the processing category and create processor if it doesn't exit
            var category = job.CategoryKey;
            if (!processors.TryGetValue(category, out var processor))
                processor = SetCategoryParallelismIntern(category, DEFAULT_CONCURRENT_DOWNLOADS);

            jobs.Add(url, job);
            waitingJobs[category].Add(job);

            // Posting exactly one message per added job keeps the block's message count in step
            // with the waiting list.
            processor.Post(category);

            return job;
        }
    }

    /// <summary>
    /// Appends to the caller's list without clearing it first; the list is a snapshot taken under
    /// the lock.
    /// </summary>
    public void GetActiveJobs(List<G> list)
    {
        lock (activeJobs)
            list.AddRange(activeJobs);
    }

    /// <summary>
    /// Like GetActiveJobs, but covers every job not yet finished, whether waiting or running.
    /// </summary>
    public void GetAllJobs(List<G> list)
    {
        lock (jobs)
            list.AddRange(jobs.Values);
    }
}
