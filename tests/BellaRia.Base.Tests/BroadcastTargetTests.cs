/*
 * Unit tests, with no cloud, of BroadcastTarget: which groups need target ids, what the
 * constructors reject, and equality over the group and the ids in order.
 */
using Xunit;

namespace BellaRia.Base.Tests;

public class BroadcastTargetTests
{
	[Theory]
	[InlineData(BroadcastGroup.Public, false)]
	[InlineData(BroadcastGroup.AllContacts, false)]
	[InlineData(BroadcastGroup.SpecificContacts, true)]
	[InlineData(BroadcastGroup.BroadcastKey, true)]
	[InlineData(BroadcastGroup.ConnectionIds, true)]
	public void Constructors_EnforceWhetherGroupTakesIds(BroadcastGroup group, bool needsIds)
	{
		// Only SpecificContacts, BroadcastKey and ConnectionIds need ids.
		Assert.Equal(needsIds, BroadcastTarget.RequiresTargetIds(group));
		if (needsIds)
		{
			// Missing ids, an empty id and a null id among others are each rejected.
			Assert.Throws<InvalidOperationException>(() => new BroadcastTarget(group));
			Assert.Throws<ArgumentException>(() => new BroadcastTarget(group, ""));
			Assert.Throws<ArgumentException>(() => new BroadcastTarget(group, new[] { "U-a", null }));
		}
		else
		{
			// A group that takes no ids rejects a single id and a list alike.
			Assert.Throws<InvalidOperationException>(() => new BroadcastTarget(group, "U-a"));
			Assert.Throws<InvalidOperationException>(() => new BroadcastTarget(group, new[] { "U-a" }));
		}
	}

	[Fact]
	public void Equality_ComparesGroupAndOrderedIds()
	{
		var ids = new List<string> { "U-a", "U-b" };
		var ab = new BroadcastTarget(BroadcastGroup.SpecificContacts, ids);
		ids.Add("U-c"); // copied, so the target is unaffected
		var ab2 = new BroadcastTarget(BroadcastGroup.SpecificContacts, new[] { "U-a", "U-b" });

		Assert.True(ab == ab2);
		Assert.Equal(ab.GetHashCode(), ab2.GetHashCode());
		// Order counts: the same ids reversed are not equal.
		Assert.True(ab != new BroadcastTarget(BroadcastGroup.SpecificContacts, new[] { "U-b", "U-a" }));
		Assert.True(ab != new BroadcastTarget(BroadcastGroup.BroadcastKey, new[] { "U-a", "U-b" }));
		Assert.True(BroadcastTarget.PUBLIC == new BroadcastTarget(BroadcastGroup.Public));
		// Public with an empty id list differs from the Public constant.
		Assert.True(BroadcastTarget.PUBLIC != new BroadcastTarget { Group = BroadcastGroup.Public, TargetIds = new() });
		// The operators also handle null on either side.
		Assert.True(ab != null && (BroadcastTarget)null == null);
	}
}
