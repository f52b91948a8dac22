/*
 * Covers groups against the in-process cloud service: creating a group, adding and removing
 * members, submissions, and storage quota and usage. GroupWithMember registers an admin and a
 * member, has the admin create the group and add the member with an optional quota, and each test
 * starts from it. The Forbidden and NotFound codes pin down what members and outsiders may do.
 */
using System.Net;
using Xunit;

namespace BellaRia.Base.Tests;

[Collection("cloud")]
public class GroupsTests
{
	readonly CloudFixture fixture;

	public GroupsTests(CloudFixture fixture)
	{
		this.fixture = fixture;
	}

	/// <summary>
	/// The default quota of -1 is passed straight to AddGroupMember; of these tests, only
	/// StorageQuotaAndUsage gives a quota.
	/// </summary>
	async Task<(BellaRiaInterface Admin, BellaRiaInterface Member, string GroupId)> GroupWithMember(long quota = -1)
	{
		var admin = await fixture.NewUser();
		var member = await fixture.NewUser();
		var group = await admin.Groups.CreateGroup(new Group { Name = "Builders" });
		Assert.True(group.IsOK, group.Content);
		// The user who creates the group becomes its admin.
		Assert.Equal(admin.CurrentUserID, group.Entity.AdminUserId);
		Assert.True((await admin.Groups.AddGroupMember(new Member { GroupId = group.Entity.GroupId, UserId = member.CurrentUserID }, quota)).IsOK);
		return (admin, member, group.Entity.GroupId);
	}

	// F1: the member's client learns its memberships, the group and its storage
	[Fact]
	public async Task GroupsAndMembership()
	{
		var (admin, member, groupId) = await GroupWithMember();
		Assert.Equal("Builders", (await member.Groups.GetGroup(groupId)).Entity.Name);
		// The admin counts as a member alongside the added user, giving two.
		Assert.Equal(2, (await admin.Groups.GetGroupMembers(groupId)).Entity.Count);

		var updated = new TaskCompletionSource();
		// The handler is hooked before the refresh so the wait below cannot miss the event. The
		// checks that follow read the client's cached memberships.
		member.Groups.MembershipsUpdated += _ => updated.TrySetResult();
		Assert.True((await member.Groups.UpdateCurrentUserMemberships()).IsOK);
		await updated.Task.WaitAsync(TimeSpan.FromSeconds(10));
		Assert.True(member.Groups.IsCurrentUserMemberOfGroup(groupId));
		Assert.Equal("Builders", member.Groups.TryGetCurrentUserGroupInfo(groupId).Name);
		// A group's storage is owned by the group id.
		Assert.Equal(groupId, member.Groups.TryGetGroupStorage(groupId).OwnerId);

		// A plain member cannot add members.
		Assert.Equal(HttpStatusCode.Forbidden, (await member.Groups.AddGroupMember(new Member { GroupId = groupId, UserId = admin.CurrentUserID })).State);
		Assert.True((await admin.Groups.DeleteGroupMember(new Member { GroupId = groupId, UserId = member.CurrentUserID })).IsOK);
		Assert.Equal(HttpStatusCode.NotFound, (await admin.Groups.GetGroupMember(groupId, member.CurrentUserID)).State);
		// After removal, the former member's own membership list is empty.
		Assert.Empty((await member.Groups.GetUserGroupMemeberships()).Entity);
	}

	// F2
	[Fact]
	public async Task GroupSubmissions()
	{
		var (_, member, groupId) = await GroupWithMember();
		// Submitting with feature set to true marks the record as featured. Submissions are keyed
		// by group and record id, so a second delete finds nothing.
		var submission = await member.Groups.UpsertSubmission(groupId, member.CurrentUserID, "R-world", feature: true);
		Assert.True(submission.IsOK, submission.Content);
		Assert.Equal((groupId, "R-world", true), (submission.Entity.GroupId, submission.Entity.TargetRecordId.Id, submission.Entity.Featured));
		Assert.True((await member.Groups.DeleteSubmission(groupId, "R-world")).IsOK);
		Assert.Equal(HttpStatusCode.NotFound, (await member.Groups.DeleteSubmission(groupId, "R-world")).State);
		var outsider = await fixture.NewUser();
		// A user outside the group may not submit to it.
		Assert.Equal(HttpStatusCode.Forbidden, (await outsider.Groups.UpsertSubmission(groupId, outsider.CurrentUserID, "R-x")).State);
	}

	// F3: user, group and member storage; the member's quota is the one given when added
	[Fact]
	public async Task StorageQuotaAndUsage()
	{
		var (admin, member, groupId) = await GroupWithMember(quota: 1000);
		// usage as the assets area records it
		fixture.State().AddUsage(member.CurrentUserID, 100);
		// The third argument charges the 40 bytes to the group on the member's behalf, which the
		// member share reports below.
		fixture.State().AddUsage(groupId, 40, member.CurrentUserID);

		Assert.True((await member.Storage.UpdateCurrentUserStorage()).IsOK);
		Assert.Equal(100L, member.Storage.CurrentStorageUsed);
		// Free space is quota minus used, here the user's quota less the 100 bytes recorded above.
		Assert.Equal(member.Storage.CurrentStorageQuota - 100, member.Storage.CurrentStorageFree);
		var group = (await admin.Storage.GetStorage(groupId)).Entity;
		var share = (await admin.Storage.GetMemberStorage(groupId, member.CurrentUserID)).Entity;
		Assert.Equal((groupId, 40L), (group.OwnerId, group.UsedBytes));
		// The member share keeps the 1000-byte quota given when the member was added and the 40
		// bytes charged within the group.
		Assert.Equal((1000L, 40L), (share.QuotaBytes, share.UsedBytes));
		// A group admin cannot read another user's own storage.
		Assert.Equal(HttpStatusCode.Forbidden, (await admin.Storage.GetStorage(member.CurrentUserID)).State);
	}
}
