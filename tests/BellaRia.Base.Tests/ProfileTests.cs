/*
 * Tests user profiles and favorites against the cloud. A profile update is kept locally and read
 * back by a separate client. For a favorite, the admin first defines the backing cloud variable. A
 * user then sets the favorite, which notifies a listener and reaches the variable, and a later
 * login reads it again.
 */
using Xunit;

namespace BellaRia.Base.Tests;

[Collection("cloud")]
public class ProfileTests
{
	readonly CloudFixture fixture;

	public ProfileTests(CloudFixture fixture)
	{
		this.fixture = fixture;
	}

	// B2
	[Fact]
	public async Task ProfileIsUpdatedAndReadBack()
	{
		var cloud = await fixture.NewUser();
		var profile = new UserProfile { Tagline = "Builds worlds", Pronouns = "they / them", IconUrl = "https://example.com/icon.png" };
		Assert.True((await cloud.Profile.UpdateProfile(profile)).IsOK);
		// UpdateProfile stores the same instance on CurrentUser.
		Assert.Same(profile, cloud.CurrentUser.Profile);

		var read = (await fixture.NewCloud().Users.GetUser(cloud.CurrentUserID)).Entity.Profile;
		Assert.Equal(("Builds worlds", "they / them", "https://example.com/icon.png"), (read.Tagline, read.Pronouns, read.IconUrl));
	}

	// B3: a favourite is kept in a cloud variable, so a client signed in later reads it
	[Fact]
	public async Task FavoriteIsReadByANewClient()
	{
		var path = CloudFixture.Platform.FavoriteVariable(FavoriteEntity.Home);
		// Splits the variable path at its first dot into a definition owner and a subpath, so
		// owner.Favorites.Home gives owner and Favorites.Home.
		var (owner, subpath) = (path[..path.IndexOf('.')], path[(path.IndexOf('.') + 1)..]);
		// The variable must be defined, with type uri, before a favorite can be stored in it.
		await fixture.Admin(HttpMethod.Put, "vardefs", new CloudVariableDefinition { DefinitionOwnerId = owner, Subpath = subpath, VariableType = "uri" });

		var name = CloudFixture.NewName();
		var cloud = await fixture.NewUser(name);
		await cloud.Profile.EnsureInitialized(FavoriteEntity.Home);
		// After initialization, a new user has no favorite.
		Assert.Null(cloud.Profile.GetCurrentFavorite(FavoriteEntity.Home));
		var home = new Uri($"{CloudFixture.Platform.RecordScheme}:///{cloud.CurrentUserID}/R-MyHome");
		Uri heard = null;
		cloud.Profile.RegisterListener(FavoriteEntity.Home, uri => heard = uri);
		cloud.Profile.SetFavorite(FavoriteEntity.Home, home);
		Assert.Equal(home, cloud.Profile.GetCurrentFavorite(FavoriteEntity.Home));
		Assert.Equal(home, heard);
		// SetFavorite updates the local value and the listener at once, but the cloud variable is
		// written later, so it is polled.
		Assert.True(await CloudAdmin.Eventually(() => cloud.Variables.Get(cloud.CurrentUserID, path).Result.Entity.Value == home.ToString()));

		var later = fixture.NewCloud();
		Assert.True((await later.Session.Login(name, new PasswordLogin(CloudFixture.Password), later.SecretMachineId, false, null)).IsOK);
		// WaitAsync limits the load to ten seconds, so a stuck initialization fails the test
		// instead of hanging.
		await later.Profile.EnsureInitialized(FavoriteEntity.Home).WaitAsync(TimeSpan.FromSeconds(10));
		Assert.Equal(home, later.Profile.GetCurrentFavorite(FavoriteEntity.Home));
	}
}
