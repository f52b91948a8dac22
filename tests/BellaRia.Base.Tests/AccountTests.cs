using Xunit;

namespace BellaRia.Base.Tests;

[Collection("cloud")]
public class AccountTests
{
	readonly CloudFixture fixture;

	public AccountTests(CloudFixture fixture)
	{
		this.fixture = fixture;
	}

	[Fact]
	public async Task RegisterLoginAndLogout()
	{
		var name = CloudFixture.NewName();
		var cloud = await fixture.NewUser(name);
		Assert.Equal(name, cloud.Session.CurrentUsername);
		Assert.StartsWith("U-", cloud.CurrentUserID);
		Assert.Equal(cloud.CurrentUserID, cloud.Storage.CurrentStorage.OwnerId);
		Assert.True(cloud.Contacts.ContactListLoaded);

		await cloud.Session.Logout(true);
		Assert.Null(cloud.Session.CurrentUser);
		Assert.Null(cloud.Session.CurrentSession);
	}
}
