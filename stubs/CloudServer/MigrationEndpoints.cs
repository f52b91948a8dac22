/*
 * Stand-in of the cloud service: server-side account migration tasks, kept per user. A task is
 * created from a MigrationInitialization whose source the service allows (MigrationHelper) and
 * waits in the queue; the service's own migration work is not rebuilt here.
 */
using BellaRia.Base;
using static CloudServer.Auth;

namespace CloudServer;

public sealed partial class State
{
	/// <summary>userId → the user's migration tasks, oldest first.</summary>
	public readonly Dictionary<string, List<AccountMigrationTask>> Migrations = [];
}

public static class MigrationEndpoints
{
	public static void MapMigrationEndpoints(this WebApplication app)
	{
		app.MapPost("/users/{userId}/migrations", async (HttpContext c, string userId, bool? migrateFavorites, bool? overwriteFavorites) =>
		{
			if (c.NotMe(userId) is { } denied)
				return denied;
			var init = await c.Read<MigrationInitialization>();
			if (init?.SourceCloudConfig == null || (init.SourceLogin == null && init.SourceSession == null))
				return Err(400, "A source cloud and a login or session for it are required");
			if (!MigrationHelper.IsAllowedSource(init.SourceCloudConfig))
				return Err(400, "Migration from this source is not allowed");
			return c.Locked(s =>
			{
				var tasks = s.Migrations.TryGetValue(userId, out var list) ? list : s.Migrations[userId] = [];
				var task = new AccountMigrationTask
				{
					OwnerId = userId,
					TaskId = "MIG-" + State.NewToken(8),
					Name = "Migration from " + new Uri(init.SourceCloudConfig.ApiEndpoint).Host,
					Description = migrateFavorites != true ? null : overwriteFavorites == true ? "Favorites migrated, overwriting" : "Favorites migrated",
					State = MigrationState.Pending,
					EstimatedQueuePosition = s.Migrations.Values.Sum(l => l.Count(t => t.State == MigrationState.Pending)),
					Config = init.Config ?? new AccountMigrationConfig(),
				};
				tasks.Add(task);
				return Ok(tasks);
			});
		}).NeedsUser();

		app.MapGet("/users/{userId}/migrations", (HttpContext c, string userId) =>
			c.NotMe(userId) ?? c.Locked(s => Ok(s.Migrations.GetValueOrDefault(userId) ?? [])))
			.NeedsUser();

		app.MapGet("/users/{userId}/migrations/{migrationId}", (HttpContext c, string userId, string migrationId) =>
			c.NotMe(userId) ?? c.Locked(s =>
				s.Migrations.GetValueOrDefault(userId)?.FirstOrDefault(t => t.TaskId == migrationId) is { } task
					? Ok(task) : Err(404, "No such migration task")))
			.NeedsUser();
	}
}
