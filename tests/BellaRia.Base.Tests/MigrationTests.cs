/*
 * Creates account migration tasks on the cloud and reads them back, both over REST and through the
 * client's cached task list. Init builds the request with a source endpoint, a password login and
 * a config that keeps the old home. Only the source endpoint varies between the tests, and it
 * decides whether the server accepts the task.
 */
using Xunit;

namespace BellaRia.Base.Tests;

[Collection("cloud")]
public class MigrationTests
{
	readonly CloudFixture fixture;

	public MigrationTests(CloudFixture fixture)
	{
		this.fixture = fixture;
	}

	static MigrationInitialization Init(string apiEndpoint) => new()
	{
		SourceCloudConfig = new BellaRiaConfig { ApiEndpoint = apiEndpoint, SignalREndpoint = "https://api.example/hub" },
		SourceLogin = LoginCredentials.FromCredentialAuto("someone", new PasswordLogin("secret")),
		Config = new AccountMigrationConfig { PreserveOldHome = true },
	};

	[Fact]
	public async Task ServerSideTaskIsCreatedListedAndFetched()
	{
		var cloud = await fixture.NewUser();
		// The result carries a list, and exactly one pending task owned by the caller is expected
		// in it.
		var created = await cloud.Migration.CreateMigrationTask(Init("https://api.example/"), migrateFavorites: true, overwriteFavorites: false);
		Assert.True(created.IsOK, created.Content);
		var task = Assert.Single(created.Entity);
		Assert.Equal(cloud.CurrentUserID, task.OwnerId);
		Assert.Equal(MigrationState.Pending, task.State);

		var fetched = await cloud.Migration.GetMigration(task.TaskId);
		// Reading the task back checks that the config sent with Init is kept on the server.
		Assert.True(fetched.Entity.Config.PreserveOldHome);
		Assert.Equal(task.TaskId, Assert.Single((await cloud.Migration.GetMigrations()).Entity).TaskId);

		// The cached MigrationTasks list fills only after a forced update, so the lookup is polled
		// with Eventually instead of read at once.
		cloud.Migration.ForceMigrationTaskUpdate();
		Assert.True(await CloudAdmin.Eventually(() => cloud.Migration.TryGetMigrationTask(task.TaskId) != null));
		Assert.Equal(task.TaskId, Assert.Single(cloud.Migration.MigrationTasks).TaskId);
	}

	[Fact]
	public async Task SourceOutsideTheAllowedHostsIsRefused()
	{
		var cloud = await fixture.NewUser();
		// A source host that the server does not allow is refused with a message, and no task is
		// left behind.
		var created = await cloud.Migration.CreateMigrationTask(Init("https://elsewhere.example/"), false, false);
		Assert.False(created.IsOK);
		Assert.Contains("not allowed", created.Content);
		Assert.Empty((await cloud.Migration.GetMigrations()).Entity);
	}
}
