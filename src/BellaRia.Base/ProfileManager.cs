/*
 * Holds one favorite record URI per FavoriteEntity value in parallel arrays indexed by the enum
 * value cast to int, so the enum values must run from zero without gaps. SignIn creates a cloud
 * variable proxy per entity, loads its value and subscribes to changes. Later cloud changes arrive
 * through OnCloudVariableChanged, which maps the variable path back to its entity. SetFavorite
 * writes through the proxy and pushes to the cloud in the background, and Reset drops proxies and
 * values. Listeners are notified through SafeInvoke so one failing handler cannot stop the rest.
 */
using System;
using System.Threading.Tasks;
using Elements.Core;

namespace BellaRia.Base;

/// <summary>
/// Manages current user profile information and favorites
/// </summary>
public class ProfileManager : BellaRiaModule
{
	private Uri[] _favorites;
	private Action<Uri>[] _favoriteListeners;
	private CloudVariableProxy[] _favoriteProxies;
	/// <summary>
	/// Remembers each entity's variable path from SignIn so change callbacks, which only carry the
	/// proxy, can be mapped back to an index.
	/// </summary>
	private string[] _favoriteVariablePaths;

    public ProfileManager(BellaRiaInterface cloud)
		: base(cloud)
	{
		_favorites = new Uri[Enum.GetValues(typeof(FavoriteEntity)).Length];
		_favoriteListeners = new Action<Uri>[_favorites.Length];
		_favoriteProxies = new CloudVariableProxy[_favorites.Length];
		_favoriteVariablePaths = new string[_favorites.Length];
    }

	public Uri GetCurrentFavorite(FavoriteEntity entity)
    {
		return _favorites[(int)entity];
    }

	public void SetFavorite(FavoriteEntity entity, Uri url)
    {
		// Relative URIs and URIs whose scheme differs from Platform.RecordScheme become null,
		// which means clearing the favorite.
		url = FilterUrl(url);

		// Uri equality compares values, so setting the same address again does nothing and
		// notifies no one.
		if (url == GetCurrentFavorite(entity))
			return;

		if (IsUserSignedIn)
		{
			var proxy = _favoriteProxies[(int)entity];
			proxy.SetValue(url);

			Task.Run(async () =>
			{
				try
				{
					await proxy.ForceWriteToCloud().ConfigureAwait(false);
				}
				catch (Exception e)
				{
					UniLog.Error($"Exception when writing cloud variable to the cloud:\n{e}");
				}
			});
		}
		else
        {
			// Clearing is allowed while signed out and only notifies listeners; setting a real URL
			// is not allowed.
			if (url != null)
				throw new InvalidOperationException($"Cannot set favorite {entity} without the user being signed in");
        }

		SafeInvoke(_favoriteListeners[(int)entity], url);
	}

	/// <summary>
	/// Makes sure that the favorite url has synchronized from the cloud after user sign-in
	/// </summary>
	public async Task EnsureInitialized(FavoriteEntity entity)
    {
		// Polls every 50 ms until the proxy has loaded a value, with no timeout.
		while (_favoriteProxies[(int)entity].State == VarState.UNKNOWN)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(50)).ConfigureAwait(false);
        }
    }

    public void RegisterListener(FavoriteEntity entity, Action<Uri> callback)
    {
		_favoriteListeners[(int)entity] += callback;
    }

	public void UnregisterListener(FavoriteEntity entity, Action<Uri> callback)
	{
		_favoriteListeners[(int)entity] -= callback;
	}

    internal async Task SignIn()
	{
		if (CurrentUser == null)
			return;

		for (int p = 0; p < _favorites.Length; p++)
		{
			var entity = (FavoriteEntity)p;
			var path = Platform.FavoriteVariable(entity);
			_favoriteVariablePaths[p] = path;

			var proxy = Cloud.Variables.RequestProxy(CurrentUserID, path);
			proxy.Register(OnCloudVariableChanged);
			_favoriteProxies[p] = proxy;

            var favorite = proxy.ReadValue<Uri>();
			if (favorite != _favorites[p])
            {
				_favorites[p] = favorite;
				SafeInvoke(_favoriteListeners[p], favorite);
            }
        }
    }

    public void Reset()
    {
		// Listeners stay registered and each receives null, so subscribers see the favorites
		// cleared.
		Array.Clear(_favorites, 0, _favorites.Length);
		for (int i = 0; i < _favoriteListeners.Length; i++)
        {
			_favoriteProxies[i]?.Unregister(OnCloudVariableChanged);
			_favoriteProxies[i] = null;
			SafeInvoke(_favoriteListeners[i], null);
		}
		Array.Clear(_favoriteProxies, 0, _favoriteProxies.Length);
    }

    private void OnCloudVariableChanged(CloudVariableProxy proxy)
    {
		var entity = _favoriteVariablePaths.FindIndex(n => n == proxy.Identity.path);
		if (entity < 0)
        {
			UniLog.Warning($"Could not found matching favorite entity for variable path: {proxy.Identity.path}");
			return;
        }

		var favorite = proxy.ReadValue<Uri>();
		_favorites[entity] = favorite;
		SafeInvoke(_favoriteListeners[entity], favorite);
    }

	private Uri FilterUrl(Uri url)
    {
		if (url is null)
			return null;
		if (!url.IsAbsoluteUri)
			return null;
		if (url.Scheme != Platform.RecordScheme)
			return null;
		return url;
    }

	private void SafeInvoke(Action<Uri> events, Uri arg)
	{
		if (events is null)
			return;
		var invocationList = events.GetInvocationList();
        foreach (Action<Uri> handler in invocationList)
        {
            try
            {
				handler(arg);
			}
            catch (Exception ex)
            {
				UniLog.Error($"Exception invoking event:\n{ex}");
            }
        }
	}

	/// <summary>
	/// Sets the user profile info
	/// </summary>
	public Task<CloudResult> UpdateProfile(UserProfile profile)
	{
		// The cached profile is replaced before the request, whether or not the request later
		// succeeds.
		CurrentUser.Profile = profile;
		return UpdateProfile(CurrentUserID, profile);
	}

	public Task<CloudResult> UpdateProfile(string userId, UserProfile profile)
	{
		return Api.PUT($"users/{userId}/profile", profile);
	}
}
