/*
 * Tests PortRange, which hands out ports from an inclusive range and tracks which are in use. Port
 * 0 stands for "any port" and is never tracked.
 */
using Xunit;

namespace BellaRia.Base.Tests;

public class PortRangeTests
{
	[Theory]
	[InlineData(-1, 10)]
	[InlineData(10, 65536)]
	[InlineData(20, 10)]
	public void Constructor_RejectsBadBounds(int min, int max)
	{
		// A negative minimum, a maximum above 65535 and a minimum above the maximum all throw.
		Assert.Throws<ArgumentException>(() => new PortRange(min, max));
	}

	[Fact]
	public void UseNext_HandsOutFreePortsInOrder_AndZeroIsNeverTracked()
	{
		var range = PortRange.From(5000, 5002);
		// Ports 5000 to 5002 are handed out lowest first; once the range is used up, UseNext
		// returns 0.
		Assert.Equal(new[] { 5000, 5001, 5002, 0 }, new[] { range.UseNext(), range.UseNext(), range.UseNext(), range.UseNext() });
		Assert.True(range.IsInUse(5001));
		Assert.False(range.Use(5001));
		Assert.True(range.Free(5001));
		Assert.False(range.Free(5001));
		// After 5001 is freed it is the only free port, so UseNext returns it again.
		Assert.Equal(5001, range.UseNext());

		var any = PortRange.From(0, 0);
		Assert.Equal(0, any.UseNext());
		// Use and Free of 0 always succeed and can repeat, yet 0 is never reported as in use.
		Assert.True(any.Use(0) && any.Use(0) && any.Free(0));
		Assert.False(any.IsInUse(0));
	}

	[Fact]
	public async Task Try_MarksFirstAcceptedPort_AndFallsBackToZero()
	{
		var range = PortRange.From(6000, 6002);
		var tried = new List<int>();
		Assert.True(range.Try(p => { tried.Add(p); return p == 6001; }));
		Assert.True(range.IsInUse(6001));
		Assert.False(range.IsInUse(6000));
		Assert.False(range.Try(p => { tried.Add(p); return false; }));
		// The first Try offers 6000 and then 6001, which it accepts and marks. The second Try
		// skips 6001, offers 6000 and 6002, then falls back to 0, and returns false when all are
		// declined.
		Assert.Equal(new[] { 6000, 6001, 6000, 6002, 0 }, tried);

		Assert.True(await range.TryAsync(p => Task.FromResult(p == 6002)));
		Assert.True(range.IsInUse(6002));
		// Accepting the fallback 0 still counts as success.
		Assert.True(await range.TryAsync(p => Task.FromResult(p == 0)));
	}
}
