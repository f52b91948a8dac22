/*
 * Tests WebProxyUtility and HttpClientUtilities through a loopback TCP proxy, so no request leaves
 * the machine. WithNoProxy sets the no-proxy environment variable around a single call and then
 * restores the earlier value. Because that changes process-wide state, the class belongs to the
 * environment collection. LoopbackProxy records the head of each request and answers either with
 * 407 or with a gzip body.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BellaRia.Base.Utility;
using Xunit;

namespace BellaRia.Base.Tests;

/// <summary>Tests that set process environment variables run alone.</summary>
[CollectionDefinition("environment", DisableParallelization = true)]
public class EnvironmentCollection
{
}

[Collection("environment")]
public class ProxyTests
{
	static T WithNoProxy<T>(string value, Func<T> action)
	{
		// The earlier value may be null; setting null afterwards removes the variable again.
		var old = Environment.GetEnvironmentVariable(WebProxyUtility.BELLARIA_NO_PROXY);
		Environment.SetEnvironmentVariable(WebProxyUtility.BELLARIA_NO_PROXY, value);
		// The finally block restores the value even when action throws, so later tests see the
		// original environment.
		try { return action(); }
		finally { Environment.SetEnvironmentVariable(WebProxyUtility.BELLARIA_NO_PROXY, old); }
	}

	// O2: any value but "false" switches the proxy off
	[Theory]
	[InlineData(null, true)]
	[InlineData("false", true)]
	[InlineData("1", false)]
	public void NoProxySwitch(string value, bool expectProxy)
	{
		var proxy = WithNoProxy(value, () => WebProxyUtility.CreateProxy(new ProxyConfig { Address = new Uri("http://127.0.0.1:3128") }));
		Assert.Equal(expectProxy, proxy != null);
	}

	// O1 + O2: a proxy address from config without a scheme; the HttpClient goes through it, answers its
	// challenge with the configured credentials, sends the user agent and (with gzip on) unpacks the body.
	// TestProxy asks the profile's domain through the same loopback proxy, so nothing leaves the machine.
	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public async Task HttpClientThroughProxy(bool gzip)
	{
		using var server = new LoopbackProxy();
		// The address has no scheme, and the bypass list names a single host.
		var config = JsonSerializer.Deserialize<ProxyConfig>($$"""
			{"address": "127.0.0.1:{{server.Port}}", "credentialStore": "UsernamePassword", "username": "u", "password": "p", "bypassDomains": ["skip.invalid"]}
			""");
		var proxy = WithNoProxy(null, () => WebProxyUtility.CreateProxy(config));
		Assert.Equal(new Uri($"http://127.0.0.1:{server.Port}"), proxy.Address);
		Assert.True(proxy.IsBypassed(new Uri("http://skip.invalid/")));

		var client = HttpClientUtilities.CreateHttpClient(new BellaRiaConfig { GZip = gzip }, new ProductInfoHeaderValue("BellaRiaTest", "2.0"), proxy);
		var body = await client.GetByteArrayAsync("http://service.invalid/data");
		// With gzip off the client does not unpack the body, so the bytes stay compressed and
		// differ from Body; the proxy always compresses.
		Assert.Equal(gzip, Encoding.UTF8.GetString(body) == LoopbackProxy.Body);
		// The last request is the retry sent after the 407, and it carries the credentials.
		var request = server.Requests.Last();
		Assert.StartsWith("GET http://service.invalid/data HTTP/1.1", request);
		Assert.Contains("User-Agent: BellaRiaTest/2.0", request);
		// The expected header is Basic with the base64 of "u:p".
		Assert.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String("u:p"u8), request);
		Assert.Equal(gzip, request.Contains("Accept-Encoding: gzip"));

		Assert.True(await WebProxyUtility.TestProxy(proxy, new PlatformProfile { Domain = "platform.invalid" }));
		Assert.StartsWith("GET http://platform.invalid/ HTTP/1.1", server.Requests.Last());
	}

	/// <summary>A loopback HTTP proxy: 407 until Basic credentials come, then a gzip body.</summary>
	sealed class LoopbackProxy : IDisposable
	{
		public const string Body = "answered by the proxy";
		/// <summary>
		/// Port 0 lets the system pick a free port, and Port reads that port from the endpoint
		/// after Start.
		/// </summary>
		readonly TcpListener listener = new(IPAddress.Loopback, 0);
		readonly List<string> requests = [];

		public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

		/// <summary>
		/// Returns a copy taken under the lock, because Serve tasks add to the list from other
		/// threads.
		/// </summary>
		public List<string> Requests { get { lock (requests) return [.. requests]; } }

		public LoopbackProxy()
		{
			listener.Start();
			// The accept loop runs in the background, and its task is not awaited.
			_ = Accept();
		}

		async Task Accept()
		{
			try
			{
				while (true)
					_ = Serve(await listener.AcceptTcpClientAsync());
			}
			catch (ObjectDisposedException) { }
			catch (SocketException) { }
		}

		async Task Serve(TcpClient client)
		{
			using var _ = client;
			var stream = client.GetStream();
			var reader = new StreamReader(stream, Encoding.ASCII);
			// Serves several requests on one connection, such as the 407 and then the retry with
			// credentials.
			while (true)
			{
				var head = new StringBuilder();
				string line;
				// Reads header lines up to the blank line; a null at end of stream also stops the
				// read.
				while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
					head.Append(line).Append('\n');
				// An empty head means the client closed the connection, so serving ends and the
				// client is disposed.
				if (head.Length == 0)
					return;
				lock (requests)
					requests.Add(head.ToString());
				var packed = new MemoryStream();
				// The gzip stream is disposed before Length is read so all compressed bytes are
				// flushed, and leaveOpen keeps packed usable.
				using (var gz = new GZipStream(packed, CompressionLevel.Fastest, true))
					gz.Write(Encoding.UTF8.GetBytes(Body));
				// Only the presence of the header is checked, not the credentials in it.
				var answer = head.ToString().Contains("Proxy-Authorization:")
					? $"HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Encoding: gzip\r\nContent-Length: {packed.Length}\r\n\r\n"
					: "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"test\"\r\nContent-Length: 0\r\n\r\n";
				await stream.WriteAsync(Encoding.ASCII.GetBytes(answer));
				// The body follows only a 200; the 407 declares a Content-Length of 0.
				if (answer.StartsWith("HTTP/1.1 200"))
					await stream.WriteAsync(packed.ToArray());
			}
		}

		public void Dispose() => listener.Stop();
	}
}
