/*
 * Base of the manager modules: gives each its cloud, API client, platform profile and the
 * current user.
 */
namespace BellaRia.Base;

public abstract class BellaRiaModule
{
	public BellaRiaInterface Cloud { get; private set; }

	protected ApiClient Api => Cloud.Api;

	protected IPlatformProfile Platform => Cloud.Platform;

	public User CurrentUser => Cloud.Session.CurrentUser;

	public string CurrentUserID => CurrentUser?.Id;

	protected bool IsUserSignedIn => CurrentUser != null;

	protected BellaRiaModule(BellaRiaInterface cloud)
	{
		Cloud = cloud;
	}
}
