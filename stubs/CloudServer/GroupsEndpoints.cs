/*
 * Stand-in of the cloud service: groups, members, memberships, submissions and storage (jobs.md F;
 * rows 32–42). The creator of a group is its admin and first member; only the admin adds members,
 * a member may leave (the admin may not). A member's quota is the one given at POST …/members
 * (-1: the group's quota). Quotas: UserQuotaBytes plus the user's valid storage entitlements,
 * GroupQuotaBytes per group; usage is what State.AddUsage was told (the assets area). The model
 * has no submission id: a submission is known by its target record's id, the {submissionId} of
 * the DELETE path.
 */
using BellaRia.Base;
using static CloudServer.Auth;

namespace CloudServer;

public static class GroupsEndpoints
{
	static Member ToMember(GroupRec g, string userId) => new() { UserId = userId, GroupId = g.Group.GroupId };

	public static void MapGroupsEndpoints(this WebApplication app)
	{
		app.MapPost("/groups", async (HttpContext c) =>
		{
			var group = await c.Read<Group>();
			if (group == null || string.IsNullOrWhiteSpace(group.Name))
				return Err(400, "A group needs a name");
			if (group.GroupId != null && IdUtil.GetOwnerType(group.GroupId) != OwnerType.Group)
				return Err(400, "A group id starts with G-");
			var me = c.Me().Id;
			if (group.AdminUserId != null && group.AdminUserId != me)
				return Err(403, "The creator becomes the admin");
			return c.Locked(s =>
			{
				group.GroupId ??= "G-" + State.NewToken(8);
				if (s.Groups.ContainsKey(group.GroupId))
					return Err(409, "A group of that id exists");
				group.Name = group.Name.Trim();
				group.AdminUserId = me;
				s.Groups[group.GroupId] = new GroupRec { Group = group, Members = { [me] = -1 } };
				return Ok(group);
			});
		}).NeedsUser();

		app.MapGet("/groups/{groupId}", (HttpContext c, string groupId) =>
			c.Locked(s => s.Groups.TryGetValue(groupId, out var g) ? Ok(g.Group) : Err(404, "No such group")));

		app.MapPost("/groups/{groupId}/members", async (HttpContext c, string groupId, long? quota) =>
		{
			var member = await c.Read<Member>();
			if (member?.UserId == null || (member.GroupId != null && member.GroupId != groupId))
				return Err(400, "Invalid member");
			if (quota < -1)
				return Err(400, "Invalid quota");
			return c.Locked(s =>
			{
				if (!s.Groups.TryGetValue(groupId, out var g))
					return Err(404, "No such group");
				if (g.Group.AdminUserId != c.Me().Id)
					return Err(403, "Only the group's admin adds members");
				if (!s.Accounts.ContainsKey(member.UserId))
					return Err(404, "No such user");
				if (!g.Members.TryAdd(member.UserId, quota ?? -1))
					return Err(409, "Already a member");
				return Results.NoContent();
			});
		}).NeedsUser();

		app.MapDelete("/groups/{groupId}/members/{userId}", (HttpContext c, string groupId, string userId) => c.Locked(s =>
		{
			if (!s.Groups.TryGetValue(groupId, out var g) || !g.Members.ContainsKey(userId))
				return Err(404, "No such member");
			if (c.Me().Id != userId && c.Me().Id != g.Group.AdminUserId)
				return Err(403, "Only the admin or the member removes a member");
			if (userId == g.Group.AdminUserId)
				return Err(409, "The admin cannot leave the group");
			g.Members.Remove(userId);
			return Results.NoContent();
		})).NeedsUser();

		app.MapGet("/groups/{groupId}/members/{userId}", (HttpContext c, string groupId, string userId) =>
			c.Locked(s => s.Groups.TryGetValue(groupId, out var g) && g.Members.ContainsKey(userId) ? Ok(ToMember(g, userId)) : Err(404, "No such member")));

		app.MapGet("/groups/{groupId}/members", (HttpContext c, string groupId) =>
			c.Locked(s => s.Groups.TryGetValue(groupId, out var g) ? Ok(g.Members.Keys.Select(u => ToMember(g, u)).ToList()) : Err(404, "No such group")));

		app.MapGet("/users/{userId}/memberships", (HttpContext c, string userId) => c.Locked(s =>
		{
			if (!s.Accounts.ContainsKey(userId))
				return Err(404, "No such user");
			return Ok(s.Groups.Values.Where(g => g.Members.ContainsKey(userId))
				.Select(g => new Membership { UserId = userId, GroupId = g.Group.GroupId, GroupName = g.Group.Name }).ToList());
		}));

		app.MapPut("/groups/{groupId}/submissions", async (HttpContext c, string groupId) =>
		{
			var submission = await c.Read<Submission>();
			if (submission?.TargetRecordId?.OwnerId == null || submission.TargetRecordId.Id == null || (submission.GroupId != null && submission.GroupId != groupId))
				return Err(400, "Invalid submission");
			return c.Locked(s =>
			{
				if (!s.Groups.TryGetValue(groupId, out var g))
					return Err(404, "No such group");
				if (!g.Members.ContainsKey(c.Me().Id))
					return Err(403, "Only members submit to a group");
				if (g.Submissions.TryGetValue(submission.TargetRecordId.Id, out var existing) && existing.TargetRecordId != submission.TargetRecordId)
					return Err(409, "Another owner's record of that id is submitted");
				submission.GroupId = groupId;
				g.Submissions[submission.TargetRecordId.Id] = submission;
				return Ok(submission);
			});
		}).NeedsUser();

		app.MapDelete("/groups/{groupId}/submissions/{submissionId}", (HttpContext c, string groupId, string submissionId) => c.Locked(s =>
		{
			if (!s.Groups.TryGetValue(groupId, out var g) || !g.Submissions.ContainsKey(submissionId))
				return Err(404, "No such submission");
			if (!g.Members.ContainsKey(c.Me().Id))
				return Err(403, "Only members remove submissions");
			g.Submissions.Remove(submissionId);
			return Results.NoContent();
		})).NeedsUser();

		app.MapGet("/users/{userId}/storage", (HttpContext c, string userId) =>
			c.Locked(s => c.NotMe(userId) ?? Ok(s.UserStorage(c.Me())))).NeedsUser();

		app.MapGet("/groups/{groupId}/storage", (HttpContext c, string groupId) => c.Locked(s =>
		{
			if (!s.Groups.TryGetValue(groupId, out var g))
				return Err(404, "No such group");
			return g.Members.ContainsKey(c.Me().Id) ? Ok(s.GroupStorage(g)) : Err(403, "Only members see the group's storage");
		})).NeedsUser();

		app.MapGet("/groups/{groupId}/members/{userId}/storage", (HttpContext c, string groupId, string userId) => c.Locked(s =>
		{
			if (!s.Groups.TryGetValue(groupId, out var g) || !g.Members.ContainsKey(userId))
				return Err(404, "No such member");
			if (c.Me().Id != userId && c.Me().Id != g.Group.AdminUserId)
				return Err(403, "Only the member or the admin sees this");
			return Ok(s.MemberStorage(g, userId));
		})).NeedsUser();
	}
}
