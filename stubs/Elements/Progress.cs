// Stands in for the maker's library (Elements.Core): progress reporting and a placeholder value type.
namespace Elements.Core;

/// <summary>Receives progress as a fraction from 0 to 1.</summary>
public interface IProgressIndicator : IProgress<float>;

/// <summary>
/// Passes all calls through to the inner stream and, after each read, reports the read position
/// as a fraction of the stream length (1 at the end of the stream). The inner stream is disposed
/// with the wrapper. The indicator may be null.
/// </summary>
public class StreamProgressWrapper : Stream
{
	private readonly Stream inner;
	private readonly IProgressIndicator? progress;

	public StreamProgressWrapper(Stream inner, IProgressIndicator? progress)
	{
		this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
		this.progress = progress;
	}

	public override bool CanRead => inner.CanRead;

	public override bool CanSeek => inner.CanSeek;

	public override bool CanWrite => inner.CanWrite;

	public override long Length => inner.Length;

	public override long Position
	{
		get => inner.Position;
		set => inner.Position = value;
	}

	public override int Read(byte[] buffer, int offset, int count) => Reported(inner.Read(buffer, offset, count));

	public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		=> ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

	public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
		=> Reported(await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false));

	public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);

	public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);

	public override void SetLength(long value) => inner.SetLength(value);

	public override void Flush() => inner.Flush();

	protected override void Dispose(bool disposing)
	{
		if (disposing)
			inner.Dispose();
		base.Dispose(disposing);
	}

	private int Reported(int bytesRead)
	{
		if (progress != null)
		{
			if (bytesRead == 0)
				progress.Report(1f);
			else if (inner.CanSeek && inner.Length > 0)
				progress.Report((float)((double)inner.Position / inner.Length));
		}
		return bytesRead;
	}
}

/// <summary>A value that carries nothing, for generic types that need one (e.g. TaskCompletionSource&lt;dummy&gt;).</summary>
public readonly struct dummy;
