using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace BellaRia.Base.Tests;

/// <summary>
/// Calls the stand-in's /admin surface (what the real service learns from outside: funding, bans,
/// universes, providers) and reads what it keeps, for tests to set up and observe.
/// </summary>
public static class CloudAdmin
{
	static readonly HttpClient Http = new();

	public static async Task<string> Admin(this CloudFixture fixture, HttpMethod method, string path, object body = null)
	{
		using var request = new HttpRequestMessage(method, fixture.BaseUrl + "/admin/" + path);
		if (body != null)
			request.Content = JsonContent.Create(body, body.GetType());
		using var response = await Http.SendAsync(request);
		var text = await response.Content.ReadAsStringAsync();
		Assert.True(response.IsSuccessStatusCode, text);
		return text;
	}

	/// <summary>Subject and body of the mails the stand-in sent to an address, oldest first.</summary>
	public static async Task<List<(string Subject, string Body)>> Outbox(this CloudFixture fixture, string to)
	{
		using var doc = JsonDocument.Parse(await fixture.Admin(HttpMethod.Get, "outbox?to=" + Uri.EscapeDataString(to)));
		return doc.RootElement.EnumerateArray().Select(m => (m.GetProperty("Subject").GetString(), m.GetProperty("Body").GetString())).ToList();
	}

	/// <summary>What the stand-in keeps.</summary>
	public static CloudServer.State State(this CloudFixture fixture) =>
		(CloudServer.State)fixture.Server.Services.GetService(typeof(CloudServer.State));

	/// <summary>Whether the stand-in still takes this session token.</summary>
	public static bool IsLive(this CloudFixture fixture, string token)
	{
		var state = fixture.State();
		lock (state.Gate)
			return state.LiveSession(token) != null;
	}

	/// <summary>Polls a condition for up to ten seconds.</summary>
	public static async Task<bool> Eventually(Func<bool> condition)
	{
		for (var i = 0; i < 100 && !condition(); i++)
			await Task.Delay(100);
		return condition();
	}
}
