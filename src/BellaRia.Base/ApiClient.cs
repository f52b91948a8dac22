/*
 * Sends HTTP requests to a service rooted at ApiBase and wraps each reply in a CloudResult,
 * turning the body into a typed entity, a string or nothing. The public verb methods differ only
 * in the request they build. Each passes a factory lambda to RunRequest, and RunRequest calls that
 * lambda again on every retry, so each attempt sends a freshly built HttpRequestMessage with fresh
 * content. CreateRequest resolves the address and decides whether the authenticator and the
 * access-key header apply. AddBody and the two file helpers attach content before the request is
 * sent.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Elements.Core;
using Newtonsoft.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace BellaRia.Base;

public class ApiClient
{
	public readonly HttpClient Client;

	/// <summary>
	/// Holds no trailing slash, which the constructor strips. CreateRequest joins relative paths
	/// with "/" and compares absolute ones against it by prefix.
	/// </summary>
	public readonly string ApiBase;
	
	/// <summary>
	/// When set, it is sent as a header on every request whose URI starts with ApiBase, whether or
	/// not authentication applies.
	/// </summary>
	public readonly string? SecretClientAccessKey;

	/// <summary>
	/// Limits each attempt on its own, not the whole retry sequence; a per-call timeout replaces
	/// it.
	/// </summary>
	public TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Counts retries after the first try, so 10 allows up to 11 sends.
	/// </summary>
	public int DefaultRetries = 10;

	/// <summary>
	/// Set in UTC only on success responses whose request URI contains ApiBase.
	/// </summary>
	public DateTime LastServerResponse { get; private set; }

	/// <summary>
	/// Called with the request and the optional TOTP code to add credentials. When it is null,
	/// requests go out without them.
	/// </summary>
	private readonly ApiAuthenticator? authenticator;
	/// <summary>
	/// Supplies the MemoryStream that System.Text.Json bodies are written into; a new MemoryStream
	/// is used when it is null or returns null.
	/// </summary>
	private readonly MemoryStreamAllocator? memoryAllocator;
	private readonly Action<string>? profilerBeginSampleCallback;
	private readonly Action? profilerEndSampleCallback;

	public ApiClient(HttpClient client, string apiBase, ApiAuthenticator? authenticator, string? secretClientAccessKey = null, MemoryStreamAllocator? memoryAllocator = null, Action<string>? profilerBeginSampleCallback = null, Action? profilerEndSampleCallback = null)
	{
		this.Client = client;
		this.ApiBase = apiBase;
		this.SecretClientAccessKey = secretClientAccessKey;
		// Only one trailing slash is removed, so "x/" becomes "x" but "x//" becomes "x/".
		if (ApiBase != null && ApiBase.EndsWith("/"))
		{
			ApiBase = ApiBase.Substring(0, ApiBase.Length - 1);
		}

		this.authenticator = authenticator;
		this.memoryAllocator = memoryAllocator;
		this.profilerBeginSampleCallback = profilerBeginSampleCallback;
		this.profilerEndSampleCallback = profilerEndSampleCallback;
	}

	/// <summary>
	/// Because of Conditional("PROFILE"), calls to these two methods are compiled only when the
	/// PROFILE symbol is defined.
	/// </summary>
	[Conditional("PROFILE")]
	private void ProfilerBeginSample(string name)
	{
		profilerBeginSampleCallback?.Invoke(name);
	}
	
	[Conditional("PROFILE")]
	private void ProfilerEndSample()
	{
		profilerEndSampleCallback?.Invoke();
	}


	/// <summary>
	/// With authenticate false, no credentials are added even for ApiBase URLs, but the access-key
	/// header still is.
	/// </summary>
	public Task<CloudResult<T>> GET<T>(string resource, TimeSpan? timeout = null, bool throwOnError = true, bool authenticate = true) where T : class, new()
	{
		return RunRequest<T>(() => CreateRequest(resource, HttpMethod.Get, allowAuthentication: authenticate), timeout, throwOnError);
	}
	
	/// <summary>
	/// RunRequest skips reading any body for HEAD, so the entity in the result stays null.
	/// </summary>
	public Task<CloudResult<T>> HEAD<T>(string resource, TimeSpan? timeout = null, bool throwOnError = true) where T : class, new()
	{
		return RunRequest<T>(() => CreateRequest(resource, HttpMethod.Head), timeout, throwOnError);
	}

	public Task<CloudResult<T>> POST<T>(string resource, object? entity = null, TimeSpan? timeout = null, string? totp = null,bool throwOnError = true, Action<HttpRequestMessage>? setup = null, bool authenticate = true) where T : class, new()
	{
		return RunRequest<T>(() => 
		{
			HttpRequestMessage message = CreateRequest(resource, HttpMethod.Post, totp, setup, authenticate);
			if (entity != null)
			{
				AddBody(message, entity);
			}
			return message;
		}, timeout, throwOnError);
	}
	/// <summary>
	/// File uploads use a fixed 60-minute timeout per attempt and always throw when no response
	/// arrives.
	/// </summary>
	public Task<CloudResult<T>> POST_File<T>(string resource, string filePath, string? fileMIME = null, IProgressIndicator? progressIndicator = null) where T : class, new()
	{
		return RunRequest<T>(() => { 
			HttpRequestMessage message = CreateRequest(resource, HttpMethod.Post);
			AddMultipartFileToRequest(message, filePath, fileMIME, progressIndicator);
			return message;
		}, TimeSpan.FromMinutes(60), true);
	}

	public Task<CloudResult<T>> PUT<T>(string resource, object? entity, TimeSpan? timeout = null,bool throwOnError = true, string? totpCode = null, Action<HttpRequestMessage>? postprocessRequest = null) where T : class, new()
	{
		return RunRequest<T>(() => 
		{
			HttpRequestMessage message = CreateRequest(resource, HttpMethod.Put, totpCode, postprocessRequest);
			if (entity != null)
			{
				AddBody(message, entity);
			}
			return message;
		}, timeout, throwOnError);
	}
	
	public Task<CloudResult<T>> PATCH<T>(string resource, object? entity = null, TimeSpan? timeout = null,bool throwOnError = true, string? totpCode = null, Action<HttpRequestMessage>? postprocessRequest = null) where T : class, new()
	{
		return RunRequest<T>(() => 
		{
			HttpRequestMessage message = CreateRequest(resource, PATCH_METHOD, totpCode, postprocessRequest);
			if (entity != null)
			{
				AddBody(message, entity);
			}
			return message;
		}, timeout, throwOnError);
	}

	public Task<CloudResult<T>> DELETE<T>(string resource, TimeSpan? timeout = null, string? totpCode = null, bool throwOnError = true) where T : class, new()
	{
		return RunRequest<T>(() => CreateRequest(resource, HttpMethod.Delete, totpCode), timeout, throwOnError);
	}


	/// <summary>
	/// The untyped overloads run with string as the entity type, so any success body is read as raw
	/// text.
	/// </summary>
	public Task<CloudResult> GET(string resource, TimeSpan? timeout = null, bool throwOnError = true)
	{
		return RunRequest(() => CreateRequest(resource, HttpMethod.Get), timeout, throwOnError);
	}

	public Task<CloudResult> HEAD(string resource, TimeSpan? timeout = null, bool throwOnError = true)
	{
		return RunRequest(() => CreateRequest(resource, HttpMethod.Head), timeout, throwOnError);
	}
	
	/// <summary>
	/// HttpMethod has no built-in COPY, so a custom method instance is created once and reused.
	/// </summary>
	private static readonly HttpMethod COPY_METHOD = new HttpMethod("COPY");
	public Task<CloudResult> COPY(string resource, TimeSpan? timeout = null, bool throwOnError = true, string? totpCode = null, Action<HttpRequestMessage>? postprocessRequest = null)
	{
		return RunRequest(() => CreateRequest(resource, COPY_METHOD, totpCode, postprocessRequest), timeout, throwOnError);
	}

	public Task<CloudResult> POST(string resource, object? entity = null, TimeSpan? timeout = null, string? totpCode = null, bool throwOnError = true, bool authenticate = true)
	{
		return RunRequest(() => 
		{
			HttpRequestMessage message = CreateRequest(resource, HttpMethod.Post, totpCode, allowAuthentication: authenticate);
			if (entity != null)
			{
				AddBody(message, entity);
			}
			return message;
		}, timeout, throwOnError);
	}

	public Task<CloudResult> POST_FileMultipart(string resource, string filePath, string? fileMIME = null, IProgressIndicator? progressIndicator = null, string? totpCode = null, Action<HttpRequestMessage>? postprocessRequest = null)
	{
		return RunRequest(() => { 
			HttpRequestMessage message = CreateRequest(resource, HttpMethod.Post, totpCode, postprocessRequest);
			AddMultipartFileToRequest(message, filePath, fileMIME, progressIndicator);
			return message;
		}, TimeSpan.FromMinutes(60), true);
	}
	
	public Task<CloudResult> POST_FileDirect(string resource, string filePath, string? fileMIME = null, IProgressIndicator? progressIndicator = null, string? totpCode = null, Action<HttpRequestMessage>? postprocessRequest = null)
	{
		return RunRequest(() => { 
			HttpRequestMessage message = CreateRequest(resource, HttpMethod.Post, totpCode, postprocessRequest);
			AddFileToRequest(message, filePath, fileMIME, progressIndicator);
			return message;
		}, TimeSpan.FromMinutes(60), true);
	}

	public Task<CloudResult> PUT_FileMultipart(string resource, string filePath, string? fileMIME = null, IProgressIndicator? progressIndicator = null, string? totpCode = null, Action<HttpRequestMessage>? postprocessRequest = null)
	{
		return RunRequest(() => { 
			HttpRequestMessage message = CreateRequest(resource, HttpMethod.Put, totpCode, postprocessRequest);
			AddMultipartFileToRequest(message, filePath, fileMIME, progressIndicator);
			return message;
		}, TimeSpan.FromMinutes(60), true);
	}
	public Task<CloudResult> PUT_FileDirect(string resource, string filePath, string? fileMIME = null, IProgressIndicator? progressIndicator = null, string? totpCode = null, Action<HttpRequestMessage>? postprocessRequest = null)
	{
		return RunRequest(() => { 
			HttpRequestMessage message = CreateRequest(resource, HttpMethod.Put, totpCode, postprocessRequest);
			AddFileToRequest(message, filePath, fileMIME, progressIndicator);
			return message;
		}, TimeSpan.FromMinutes(60), true);
	}
	
	public Task<CloudResult> PUT(string resource, object? entity, TimeSpan? timeout = null, bool throwOnError = true, bool authenticate = true)
	{
		return RunRequest(() => 
		{
			HttpRequestMessage message = CreateRequest(resource, HttpMethod.Put, allowAuthentication: authenticate);
			if (entity != null)
			{
				AddBody(message, entity);
			}
			return message;
		}, timeout, throwOnError);
	}
	
	public Task<CloudResult> PATCH(string resource, object? entity = null, TimeSpan? timeout = null,bool throwOnError = true, string? totpCode = null, Action<HttpRequestMessage>? postprocessRequest = null)
	{
		return RunRequest(() => 
		{
			HttpRequestMessage message = CreateRequest(resource, PATCH_METHOD, totpCode, postprocessRequest);
			if (entity != null)
			{
				AddBody(message, entity);
			}
			return message;
		}, timeout, throwOnError);
	}

	public Task<CloudResult> DELETE(string resource, TimeSpan? timeout = null, string? totpCode = null, Action<HttpRequestMessage>? postprocess = null, bool throwOnError = true)
	{
		return RunRequest(() => CreateRequest(resource, HttpMethod.Delete, totpCode, postprocess), timeout, throwOnError);
	}


	/// <summary>
	/// Absolute URIs that do not start with ApiBase go out without the authenticator.
	/// </summary>
	public HttpRequestMessage CreateRequest(Uri resource) => CreateRequest(resource.AbsoluteUri, HttpMethod.Get);

	/// <summary>
	/// The final authenticate flag is true only when the target lies under ApiBase and the caller
	/// allows authentication.
	/// </summary>
	public HttpRequestMessage CreateRequest(string resource, HttpMethod method, string? totpCode = null, Action<HttpRequestMessage>? postprocess = null, bool allowAuthentication = true)
	{
		bool authenticate;
		if(Uri.IsWellFormedUriString(resource, UriKind.Relative))
		{
			// The leading slash is dropped so that "/users" and "users" both become ApiBase +
			// "/users".
			if(resource.StartsWith("/")) resource = resource.Substring(1);
			authenticate = true;
			resource = ApiBase + "/" + resource;
		}
		else if(Uri.IsWellFormedUriString(resource, UriKind.Absolute))
		{
			// A plain prefix test: any absolute URL that begins with the ApiBase text counts as
			// the service's own.
			if(resource.StartsWith(ApiBase))
			{
				authenticate = true;
			}
			else
			{
				authenticate = false;
			}
		}
		else 
		{
			// Strings that are neither relative nor absolute URIs, such as ones with spaces, fail
			// here. Inside RunRequest this exception is caught and retried like a network error.
			throw new ArgumentException("Resource is neither relative nor absolute URL");
		}

		return CreateRequest(new Uri(resource), authenticate && allowAuthentication, method, totpCode, postprocess);
	}

	public HttpRequestMessage CreateRequest(Uri resource, bool authenticate, HttpMethod method, string? totpCode = null, Action<HttpRequestMessage>? postprocess = null)
	{
		HttpRequestMessage request = new HttpRequestMessage(method, resource);
		// The authenticator runs before postprocess, so a caller's postprocess step can inspect or
		// replace the headers it added.
		if(authenticate)authenticator?.Invoke(request, totpCode);
		// This is checked apart from the authenticate flag, so unauthenticated calls to ApiBase
		// still carry the key.
		if (!string.IsNullOrEmpty(SecretClientAccessKey) && resource.OriginalString.StartsWith(ApiBase))
		{
			request.Headers.Add("SecretClientAccessKey", SecretClientAccessKey);
		}
		postprocess?.Invoke(request);
		return request;
	}

	/// <summary>
	/// The file stream is owned by the request content and is closed when RunRequest disposes the
	/// request.
	/// </summary>
	public void AddFileToRequest(HttpRequestMessage request, string filePath, string? mime = null, IProgressIndicator? progressIndicator = null)
	{
		FileStream stream = File.OpenRead(filePath);
		StreamContent streamContent = 
			new StreamContent(new StreamProgressWrapper(stream, progressIndicator), 32768);
		if (mime != null) 
		{
			streamContent.Headers.ContentType = MediaTypeHeaderValue.Parse(mime);
		}
		// Setting the length from the file size lets the body go out with a known Content-Length
		// instead of an unknown length.
		streamContent.Headers.ContentLength = stream.Length;
		request.Content = streamContent;
	}
	
	public void AddMultipartFileToRequest(HttpRequestMessage request, string filePath, string? mime = null, IProgressIndicator? progressIndicator = null)
	{
		FileStream stream = File.OpenRead(filePath);
		var progressStream = new StreamProgressWrapper(stream, progressIndicator);

		MultipartFormDataContent form = new MultipartFormDataContent();
		StreamContent streamContent = new StreamContent(progressStream, 32768);
		if (mime != null) 
		{
			streamContent.Headers.ContentType = MediaTypeHeaderValue.Parse(mime);
		}
		streamContent.Headers.ContentLength = stream.Length;
		// The file goes in a form field named "file" and keeps the file's own name, without its
		// directory.
		form.Add(streamContent, "file", Path.GetFileName(filePath));
		request.Content = form;
	}
	
	private static readonly MediaTypeHeaderValue JSON_MEDIA_TYPE = new MediaTypeHeaderValue("application/json") {CharSet="utf-8"};
	private static readonly HttpMethod PATCH_METHOD = new HttpMethod("PATCH");
	
	/// <summary>
	/// Newtonsoft is chosen by a global switch; the other path writes UTF-8 JSON straight into a
	/// stream without an intermediate string.
	/// </summary>
	private void AddBody(HttpRequestMessage message, object entity)
	{
		if(entity == null) throw new ArgumentNullException(nameof(entity));

		try 
		{
			if (BellaRiaInterface.UseNewtonsoftJson)
			{
				message.Content = new StringContent(JsonConvert.SerializeObject(entity), Encoding.UTF8, "application/json");
			}
			else
			{
				MemoryStream stream = memoryAllocator?.Invoke() ?? new MemoryStream();
				using(Utf8JsonWriter writer = new Utf8JsonWriter(stream)) 
				{
					// Serializing by the runtime type makes System.Text.Json include members of a
					// derived type rather than only those of the declared type.
					JsonSerializer.Serialize(writer, entity, entity?.GetType() ?? typeof(object));
				}
				// Disposing the writer flushes it. The stream is then rewound, because
				// StreamContent sends from its current position.
				stream.Seek(0, SeekOrigin.Begin);
				StreamContent content = new StreamContent(stream);
				content.Headers.ContentType = JSON_MEDIA_TYPE;
				message.Content = content;
			}
		} 
		catch (Exception e) 
		{
			// The failure is logged with the entity and target URI, and then rethrown with its
			// stack trace kept.
			UniLog.Error($"Exception serializing {entity?.GetType()} for request: {message.RequestUri}\n{entity}\n{e}");
			throw;
		}	
	}

	/// <summary>
	/// Runs the generic path with string as T, so error and success bodies alike come back as text.
	/// </summary>
	internal async Task<CloudResult> RunRequest(Func<HttpRequestMessage> requestSource, TimeSpan? timeout, bool throwOnError)
	{
		return await RunRequest<string>(requestSource, timeout, throwOnError).ConfigureAwait(false);
	}

	/// <summary>
	/// Loops until it gets a response that needs no retry or runs out of retries, with delays
	/// growing from 250 ms by doubling up to 15 s. It then reads the body according to T and the
	/// status.
	/// </summary>
	internal async Task<CloudResult<T>> RunRequest<T>(Func<HttpRequestMessage> requestSource, TimeSpan? timeout, bool throwOnError) where T : class
	{
		DateTime start = DateTime.UtcNow;
		HttpRequestMessage request = null;
		HttpResponseMessage response = null;
		Exception exception = null;
		
		HttpStatusCode lastStatusCode = 0;
		
		int retries = DefaultRetries;
		// Delays run 250, 500, 1000, 2000, 4000, 8000 and then stay at 15000 ms, because 16000 is
		// capped.
		int delay = 250;
		bool exitLoop = false;
		int retryCount = 0;
		while (true)
		{
			DateTime? sendStart = null;
			try
			{
				// A sent HttpRequestMessage cannot be sent again, so the old one and its content
				// are disposed and a new one is built.
				request?.Dispose(); //make sure we dispose old content
				request = requestSource();
				using CancellationTokenSource tokenSource = new CancellationTokenSource(timeout ?? DefaultTimeout);
				
				if (BellaRiaInterface.DEBUG_REQUESTS) { UniLog.Log($"{request.Method} - {request.RequestUri}"); }
				sendStart = DateTime.UtcNow;
				// The counter is incremented just before sending, so it equals the number of send
				// attempts, the first included; a failure inside requestSource is not counted.
				retryCount++;
				var previousResponse = response;
				// ResponseHeadersRead returns once the headers arrive, which leaves the body
				// unread until the code below reads it. The response must stay undisposed until
				// then.
				response = await this.Client.SendAsync(request,
							HttpCompletionOption.ResponseHeadersRead, 
							tokenSource.Token).ConfigureAwait(false);
				// An earlier retryable response is disposed only after a new one arrives. If a
				// later attempt throws, the last response received is the one kept.
				previousResponse?.Dispose();
				exitLoop = true;
				
				if (BellaRiaInterface.DEBUG_REQUESTS) { UniLog.Log($"RESULT for {request.Method} - {request.RequestUri}:\n{response.StatusCode}");}
			}
			catch(Exception ex)
			{
				exception = ex;
			}
			// This is null when the failure came before sending, because sendStart is still null.
			TimeSpan? requestTime = DateTime.UtcNow - sendStart;
			lastStatusCode = response?.StatusCode ?? 0;
			// No response, 429, 500, 502, 503, 504 or 522 counts as retryable. Other statuses, 4xx
			// errors among them, end the loop at once and are returned as they are.
			if(response == null || 
				lastStatusCode == HttpStatusCode.TooManyRequests ||
				lastStatusCode == HttpStatusCode.InternalServerError ||
				lastStatusCode == HttpStatusCode.BadGateway ||
				lastStatusCode == HttpStatusCode.ServiceUnavailable ||
				lastStatusCode == HttpStatusCode.GatewayTimeout ||
				lastStatusCode == (HttpStatusCode) 522 ) //http error code 522 - https://developers.cloudflare.com/support/troubleshooting/cloudflare-errors/troubleshooting-cloudflare-5xx-errors/#error-522-connection-timed-out
			{
				if (exception is TaskCanceledException)
				{
					UniLog.Log($"{request?.Method} request to {request?.RequestUri} timed out. Remaining retries: {retries}. Elapsed: {(DateTime.UtcNow - start).TotalSeconds.ToString("F2")}s");
				}
				else if(response == null)
				{
					UniLog.Log($"Exception running {request?.Method} request to {request?.RequestUri}. Remaining retries: {retries}. Elapsed: {(DateTime.UtcNow - start).TotalSeconds.ToString("F2")}s\n{exception?.ToString()}");
				}
				else if(lastStatusCode == HttpStatusCode.InternalServerError || lastStatusCode == HttpStatusCode.ServiceUnavailable)
				{
					UniLog.Log($"Server Error running {request?.Method} request to {request?.RequestUri}. Remaining retries: {retries}. RequestTime: {requestTime?.TotalSeconds.ToString("F2")}s, Total Elapsed: {(DateTime.UtcNow - start).TotalSeconds.ToString("F2")}s");
				}
				// This clears the flag that a successful send set, so a retryable status keeps the
				// loop going.
				exitLoop = false;
				await Task.Delay(delay).ConfigureAwait(false);
				delay *= 2;
				delay = MathX.Min(15_000, delay);
			}
			
			// The post-decrement checks the old value. With 10 retries the loop breaks on the
			// eleventh failure, when the value checked is 0.
			if(exitLoop || retries-- <= 0) {
				break;
			}
		}

		// A timeout returns a 408 result even when throwOnError is true. throwOnError matters only
		// when nothing at all came back.
		if(response == null)
		{
			request?.Dispose();
			if(exception is TaskCanceledException)
			{
				return new CloudResult<T>(default, HttpStatusCode.RequestTimeout, null, retryCount, null, null, null);
			}
			if(!throwOnError)
			{
				// A status code of 0 marks a request that never got a response.
				return new CloudResult<T>(default, 0, null, retryCount, null, null, null);
			}
			if (exception == null) {
				throw new Exception($"Failed to get response. Last status code: {lastStatusCode}, Exception is null. Elapsed: {(DateTime.UtcNow - start).TotalSeconds.ToString("F2")}s");
			}
			throw exception;
		}

		T entity = default;
		string stringContent = default;
		// An error status keeps the entity null and passes the body along as text for the caller
		// to inspect.
		if (!response.IsSuccessStatusCode)
		{
			stringContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
			if (BellaRiaInterface.DEBUG_REQUESTS)
			{
				UniLog.Log($"CONTENT for {request.Method} - {request.RequestUri}:\n{stringContent}");
			}
		}
		else
		{
			if(request.RequestUri.OriginalString.Contains(ApiBase))
			{
				this.LastServerResponse = DateTime.UtcNow;
			}
			// HEAD and 204 No Content have no body, so nothing is read and the entity stays null.
			if (request.Method != HttpMethod.Head && response.StatusCode != HttpStatusCode.NoContent)
			{
				if (typeof(T) == typeof(string))
				{
					stringContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					// For T of string the raw body text is the entity itself.
					entity = stringContent as T;
				}
				else
				{
					try
					{
						if (BellaRiaInterface.UseNewtonsoftJson)
						{
							stringContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
							entity = JsonConvert.DeserializeObject<T>(stringContent);
						}
						else
						{
							// A Content-Length of 0 skips deserializing and leaves the entity
							// null. An unknown length still goes to the stream.
							long? length = response.Content.Headers.ContentLength;
							// NOTE: null ContentLength forces stream, so that invalid headers
							// with copy Method don't break the upload
							if ((length != null && length > 0) || length == null)
							{
								using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
								{
									entity = await JsonSerializer.DeserializeAsync<T>(stream).ConfigureAwait(false);
								}
							}
						}

						if (BellaRiaInterface.DEBUG_REQUESTS)
						{
							UniLog.Log($"ENTITY for {request.Method} - {request.RequestUri}:\n{JsonSerializer.Serialize(entity)}");
						}
					} catch (Exception e)
					{
						// Deserialization errors are logged and not thrown, so the caller gets a
						// success status with a null entity.
						UniLog.Log($"Exception deserializing {typeof(T)} response from {request.Method}:{request.RequestUri}\nException:\n{e}");
					}
				}
			}
		}
		// Content headers are copied into the result before the response is disposed, because the
		// result outlives both messages.
		CloudResult<T> result = new CloudResult<T>(entity, response.StatusCode, response.Headers, retryCount, stringContent, response.Content.Headers.ContentType?.ToString(), response.Content.Headers.ContentLength, response.Content.Headers.LastModified);
		response.Dispose();
		request.Dispose();
		return result;
	}
}
