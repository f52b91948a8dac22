/*
 * Downloads one URL into a temporary file and is run by the gatherer's ProcessJob. Download
 * retries RunDownload until the state reaches Finished or the attempts run out, then calls the
 * FinishGather hook and completes Task whether or not it succeeded, so awaiters must check State.
 * RunDownload resolves the address, streams the body through a pooled buffer into FilePath and
 * reports each chunk through UpdateBytes. UpdateBytes drives Progress, the job's own speed and the
 * gatherer's total speed. Subclasses can override CategoryKey, RunDownload and FinishGather.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Elements.Core;

namespace BellaRia.Base;

/// <summary>
/// Job for gathering the data from the cloud.
/// </summary>
public class GatherJob
{
    /// <summary>
    /// Priority queue category for default jobs.
    /// </summary>
    public static readonly object DEFAULT_CATEGORY = new object();

    /// <summary>
    /// Url of the gather source.
    /// </summary>
    public Uri URL { get; private set; }

    public AssetGatherer Gatherer { get; private set; }

    /// <summary>
    /// _taskSource is completed once, at the end of Download. The other two fields form the per-job
    /// speed window used by UpdateBytes.
    /// </summary>
    private TaskCompletionSource<dummy> _taskSource;
    private DateTime _lastSpeedUpdate;
    private long _speedAccumulatedBytes;

    /// <summary>
    /// Priority queue category for this job.
    /// </summary>
    public virtual object CategoryKey {
        get {
            return DEFAULT_CATEGORY;
        }
    }

    /// <summary>
    /// Overall progress of the gather job.
    /// </summary>
    public float Progress {
        get {
            // Returning 0 for a zero or unknown (-1) size avoids dividing by it. Example: 750 of
            // 1,000 bytes gives 0.75.
            if (TotalBytes <= 0)
                return 0;

            return (float)((double)DownloadedBytes / TotalBytes);
        }
    }

    /// <summary>
    /// The state of the job.
    /// </summary>
    public GatherJobState State { get; protected set; }

    /// <summary>
    /// Status code the server returned.
    /// </summary>
    public HttpStatusCode StatusCode { get; private set; }

    /// <summary>
    /// The priority of this job. Higher numbers get gathered first.
    /// </summary>
    public float Priority { get; set; }

    /// <summary>
    /// The path where the final file is.
    /// </summary>
    public string FilePath { get; private set; }

    /// <summary>
    /// Error reason.
    /// </summary>
    public string Error { get; private set; }

    /// <summary>
    /// The exception that possibly caused the failure.
    /// </summary>
    public Exception Exception { get; private set; }

    /// <summary>
    /// Total number of bytes for the file.
    /// </summary>
    public long TotalBytes { get; private set; }

    /// <summary>
    /// How many bytes have we downloaded.
    /// </summary>
    public long DownloadedBytes { get; private set; }

    /// <summary>
    /// Number of bytes downloaded per second.
    /// </summary>
    public int BytesPerSecond { get; private set; }

    /// <summary>
    /// How many attempts are left.
    /// </summary>
    public int AttemptsLeft { get; private set; }

    /// <summary>
    /// Is the job active?
    /// </summary>
    public bool Active { get; private set; }

    /// <summary>
    /// Is the job completed?
    /// </summary>
    public bool Completed { get; private set; }

    /// <summary>
    /// Database endpoint to use.
    /// </summary>
    public DB_Endpoint AppDB_Endpoint { get; private set; }

    /// <summary>
    /// When was the job started?
    /// </summary>
    public DateTime GatheringStarted { get; private set; }

    /// <summary>
    /// When was the gathering finished?
    /// </summary>
    public DateTime GatheringFinished { get; private set; }

    /// <summary>
    /// Invoked when progress amount changes.
    /// </summary>
    public event Action<float> ProgressUpdated;

    /// <summary>
    /// An awaitable task for the gathering.
    /// </summary>
    public Task Task {  get { return _taskSource.Task; } }

    /// <summary>
    /// Must run exactly once, before the job is queued, and a second call throws. The file name is
    /// 16 random letters and digits, placed under TemporaryPath when that is set and otherwise
    /// relative to the working directory.
    /// </summary>
    internal void Initialize(AssetGatherer gatherer, Uri url)
    {
        if (URL != null)
            throw new InvalidOperationException($"{nameof(GatherJob)} is already initialized");

        URL = url;
        Gatherer = gatherer;
        State = GatherJobState.Waiting;

        _taskSource = new TaskCompletionSource<dummy>();

        AttemptsLeft = gatherer.MaximumAttempts;
        AppDB_Endpoint = DB_Endpoint.Default;
        FilePath = RandomX.LettersAndDigits(16);
        if (!string.IsNullOrEmpty(gatherer.TemporaryPath))
            FilePath = Path.Combine(gatherer.TemporaryPath, FilePath);
    }

    /// <summary>
    /// http, https and ftp addresses are used as given, and addresses in the asset database scheme
    /// become an HTTP address for the given endpoint. Any other scheme throws, which Download
    /// records as a recoverable failure, so each remaining attempt fails the same way.
    /// </summary>
    private Uri ResolveURL(Uri url, DB_Endpoint endpoint)
    {
        if (url.Scheme == "http" || url.Scheme == "https" || url.Scheme == "ftp")
        {
            return url;
        }
        else if (url.Scheme == Gatherer.Cloud.Assets.DBScheme)
        {
            return Gatherer.Cloud.Assets.DBToHttp(url, endpoint);
        }
        else
            throw new NotSupportedException("Unsupported scheme: " + url.Scheme);
    }

    public async Task Download()
    {
        Active = true;
        // The postfix decrement tests the count before lowering it: with 5 attempts the loop runs
        // at most 5 times and leaves AttemptsLeft at -1 when all of them fail. A Finished state
        // ends the loop before the decrement, and a final failure ends it by setting the count to
        // 0.
        while (State != GatherJobState.Finished && AttemptsLeft-- > 0)
        {
            try
            {
                await RunDownload().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Exceptions thrown during an attempt become a recoverable failure, so the loop
                // tries again while attempts remain.
                Fail(ex.ToString(), nonRecoverable: false, ex);
            }
        }

        // The file check means FinishGather runs only when a finished file is actually on disk.
        if (State == GatherJobState.Finished && File.Exists(FilePath))
        {
            try
            {
                // Gathering completed successfully, update the path
                // FinishGatheriung might return null in case it wants to delete the gathered file, for example in case of DLL download
                FilePath = await FinishGather().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Fail(ex.ToString(), nonRecoverable: true, ex);
            }
        }

        Active = false;
        Completed = true;
        _taskSource.SetResult(new dummy());
    }

    /// <summary>
    /// Guards against entering Gathering twice or after completion. RunDownload sets Initiating
    /// first, so a retry after a Failed attempt passes both checks.
    /// </summary>
    protected void StartGathering()
    {
        if (State == GatherJobState.Finished)
            throw new InvalidOperationException("The gather job already finished");

        if (State == GatherJobState.Gathering)
            throw new InvalidOperationException("The gather job is already gathering");

        GatheringStarted = DateTime.UtcNow;
        State = GatherJobState.Gathering;
    }

    protected void FinishGathering(string? newFilePath = null)
    {
        if (newFilePath != null)
            FilePath = newFilePath;

        GatheringFinished = DateTime.UtcNow;
        State = GatherJobState.Finished;
    }

    /// <summary>
    /// Records why an attempt failed. A final failure ends the retry loop in Download by setting
    /// AttemptsLeft to 0, while other failures keep the remaining attempts.
    /// </summary>
    protected void Fail(string reason, bool nonRecoverable, Exception? exception = null, HttpStatusCode statusCode = 0)
    {
        State = GatherJobState.Failed;
        Exception = exception;
        Error = reason;
        StatusCode = statusCode;

        // Certain error codes are non recoverable
        // 404 + 403, for example, are non recoverable in general, because if asset storage server doesn't have the file, it will almost never get it
        if (statusCode == HttpStatusCode.NotFound || statusCode == HttpStatusCode.Forbidden)
            nonRecoverable = true;

        if (nonRecoverable)
        {
            AttemptsLeft = 0;
        }
    }

    /// <summary>
    /// Adds one chunk to the received count and keeps the total, so UpdateBytes treats the chunk as
    /// progress of the same transfer.
    /// </summary>
    protected void AddDownloadedBytes(long delta) => UpdateBytes(TotalBytes, DownloadedBytes + delta);

    /// <summary>
    /// Updates the sizes, the speed and the progress. A changed total or a received count that went
    /// down means a new attempt has begun, so the speed window restarts instead of counting a
    /// negative delta. Otherwise the delta goes into the gatherer's total and this job's window,
    /// and after a second it becomes BytesPerSecond: 3,000,000 bytes over 1.5 seconds gives
    /// 2,000,000. ProgressUpdated fires on every call.
    /// </summary>
    protected void UpdateBytes(long total, long received)
    {
        long delta = received - DownloadedBytes;
        if (delta < 0 || total != TotalBytes)
        {
            _lastSpeedUpdate = DateTime.UtcNow;
            _speedAccumulatedBytes = 0;
        }
        else
        {
            Gatherer.BytesDownloaded(delta);
            _speedAccumulatedBytes += delta;
            var currentTime = DateTime.UtcNow;
            var timeDelta = currentTime - _lastSpeedUpdate;
            if (timeDelta.TotalSeconds >= 1)
            {
                BytesPerSecond = (int) (_speedAccumulatedBytes / timeDelta.TotalSeconds);
                _lastSpeedUpdate = currentTime;
                _speedAccumulatedBytes = 0;
            }
        }

        TotalBytes = total;
        DownloadedBytes = received;
        ProgressUpdated?.Invoke(Progress);
    }

    /// <summary>
    /// Runs the download process and gathers the file.
    /// </summary>
    protected virtual async Task RunDownload()
    {
        State = GatherJobState.Initiating;
        var url = ResolveURL(URL, AppDB_Endpoint);

        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed to
        // disk rather than buffered in memory.
        using (var response = await Gatherer.Cloud.Api.Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
        {
            this.StatusCode = response.StatusCode;

            if (!response.IsSuccessStatusCode)
            {
                // Passing the status code lets Fail make 404 and 403 final.
                Fail(response.StatusCode.ToString(), nonRecoverable: false, statusCode: response.StatusCode);
                return;
            }

            StartGathering();
            // An unknown length is stored as -1, and this call with 0 received also restarts the
            // speed window for the attempt.
            UpdateBytes(response.Content.Headers.ContentLength.GetValueOrDefault(-1L), 0L);

            // Incomplete download might be present, delete it first
            if (File.Exists(this.FilePath))
                File.Delete(this.FilePath);

            using (var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            {
                // CreateNew throws if the file already exists, which the delete above prevents.
                using (var fileStream = new FileStream(FilePath, FileMode.CreateNew))
                {
                    // The buffer is borrowed from the gatherer's pool and always handed back in
                    // finally, even when a read or a write throws.
                    var buffer = Gatherer.BorrowBuffer();
                    try
                    {
                        int read;
                        do
                        {
                            read = await responseStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                            if (read <= 0)
                                break;

                            await fileStream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                            AddDownloadedBytes(read);
                        }
                        while (read > 0);
                    }
                    finally
                    {
                        Gatherer.ReturnBuffer(buffer);
                    }
                }
            }

            // When the server sent no length, the received count becomes the total, so the size
            // check below passes.
            if (TotalBytes < 0)
                TotalBytes = DownloadedBytes;

            // Verify download size
            if (DownloadedBytes != TotalBytes)
            {
                // A size mismatch is recoverable, so the next attempt deletes the partial file and
                // starts over.
                Fail("Size mismatch", nonRecoverable: false, statusCode: response.StatusCode);
            }
            else
            {
                FinishGathering();
            }
        }
    }

    /// <summary>
    /// Finish gathering the file. Optionally transforms the gathered source.
    /// </summary>
    /// <returns>The path to the gathered file or a path to an altered gathered file</returns>
    protected virtual Task<string> FinishGather()
    {
        // The default keeps the gathered file where it is. Overrides may move or transform it, and
        // Download stores the returned path, even null, in FilePath.
        return Task.FromResult(FilePath);
    }

    public override string ToString()
    {
        return $"GatherJob {URL}, State: {State}, StatusCode: {StatusCode}, Progress: {Progress*100f:F2}, Started: {GatheringStarted}";
    }
}
