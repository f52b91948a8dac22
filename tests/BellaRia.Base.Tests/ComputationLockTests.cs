/*
 * Checks ComputationLock, a lease with an expiry and a token. TryLock succeeds when the lock is
 * free or lapsed and issues a new token. Extending and releasing need that token.
 */
using Xunit;

namespace BellaRia.Base.Tests;

public class ComputationLockTests
{
	/// <summary>
	/// A negative duration makes a lock that has already lapsed, so takeover can be tested without
	/// waiting.
	/// </summary>
	private static readonly TimeSpan Hour = TimeSpan.FromHours(1), Lapsed = TimeSpan.FromSeconds(-1);

	[Fact]
	public void TryLock_ExcludesOthersUntilReleasedWithTheToken()
	{
		var l = new ComputationLock();
		Assert.True(l.TryLock(Hour));
		var token = l.Token;
		Assert.True(l.IsLocked);
		Assert.False(l.TryLock(Hour));
		Assert.Equal(token, l.Token);

		Assert.False(l.TryRelease("other"));
		Assert.True(l.IsLocked);
		Assert.True(l.TryRelease(token));
		Assert.False(l.IsLocked);
		Assert.Null(l.Token);
	}

	[Fact]
	public void LapsedLock_ExtendsByTokenFromNow_OrIsTakenOver()
	{
		var l = new ComputationLock();
		Assert.True(l.TryLock(Lapsed));
		var oldToken = l.Token;
		Assert.False(l.IsLocked);

		var before = DateTime.UtcNow;
		Assert.False(l.TryExtend("other", Hour));
		Assert.True(l.TryExtend(oldToken, Hour)); // token only, expiry not checked
		Assert.True(l.IsLocked);
		// The new expiry counts from the moment of the call, so it must fall between the time
		// taken before the call plus an hour and now plus an hour.
		Assert.InRange(l.ExpireTimestamp, before + Hour, DateTime.UtcNow + Hour);

		Assert.True(l.TryExtend(oldToken, Lapsed));
		// The old token has just set a lapsed expiry again, so a fresh TryLock takes over. After
		// that, the old token can neither extend nor release the lock.
		Assert.True(l.TryLock(Hour)); // takeover issues a new token
		Assert.NotEqual(oldToken, l.Token);
		Assert.False(l.TryExtend(oldToken, Hour));
		Assert.False(l.TryRelease(oldToken));
		Assert.True(l.IsLocked);
	}
}
