/*
 * A CloudResult that also carries the entity the service answered with.
 */
using System;
using System.Net;
using System.Net.Http.Headers;

namespace BellaRia.Base;

public class CloudResult<T> : CloudResult
{
	public T Entity { get; private set; }

	public CloudResult(T entity, HttpStatusCode state, HttpResponseHeaders headers = null, int requestAttempts = 0, string content = null, string contentType = null, long? contentLength = null, DateTimeOffset? lastModified = null)
		: base(state, headers, requestAttempts, content, contentType, contentLength, lastModified)
	{
		Entity = entity;
	}

	/// <summary>
	/// Carries the state, headers, attempts and content of another result with a new entity.
	/// </summary>
	public CloudResult(T entity, CloudResult source)
		: base(source.State, source.Headers, source.RequestAttempts, null, source.ContentType, source.ContentLength, source.LastModified)
	{
		Entity = entity;
		Content = source.Content;
	}

	public CloudResult<U> AsResult<U>()
	{
		return new CloudResult<U>(Entity is U entity ? entity : default, this);
	}

	public override string ToString()
	{
		return $"{base.ToString()}, {nameof(Entity)}: {Entity}";
	}
}
