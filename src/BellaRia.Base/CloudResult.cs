/*
 * Wraps the outcome of a service call: the status code, the headers, the attempt count and the
 * body, with error bodies reduced to their message text. Status 200, 202 and 204 count as success,
 * and every other code, including the other 2xx codes, is an error.
 */
using System;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace BellaRia.Base;

/// <summary>
/// Results of a BellaRia query.
/// </summary>
public class CloudResult
{
    /// <summary>
    /// The HTTP state of the response.
    /// </summary>
    public System.Net.HttpStatusCode State { get; private set; }

    /// <summary>
    /// The content of the response.
    /// </summary>
    /// <remarks>
    /// In case of an error, this will contain the error.
    /// When the result is valid but has no content (i.e. error 204), this will be null.
    /// </remarks>
    public string Content { get; protected set; }

    /// <summary>
    /// The type of content returned from the server.
    /// </summary>
    public string ContentType { get; protected set; }

    /// <summary>
    /// The length of the content returned from the server.
    /// </summary>
    public long? ContentLength { get; protected set; }

    public DateTimeOffset? LastModified { get; protected set; }

    /// <summary>
    /// The number of attempts made for this action.
    /// </summary>
    public int RequestAttempts { get; protected set; }

    public HttpResponseHeaders Headers { get; private set; }

    /// <summary>
    /// For an error result with a body, Content becomes the Message field of the body parsed as a
    /// CloudMessage. If parsing throws, the raw body is kept, and a body that parses to JSON null
    /// leaves Content null. Success bodies are stored as given.
    /// </summary>
    public CloudResult(System.Net.HttpStatusCode state, HttpResponseHeaders headers, int requestAttempts, string content, string contentType = null, long? contentSize = default!, DateTimeOffset? lastModified = default)
    {
        State = state;
        RequestAttempts = requestAttempts;
        Content = content;
        Headers = headers;

        ContentType = contentType;
        ContentLength = contentSize;
        LastModified = lastModified;
        // IsError reads State, which is assigned above, so this check must stay after that
        // assignment.
        if (IsError)
        {
            if (content != null)
            {
                try { 
                    Content = JsonConvert.DeserializeObject<CloudMessage>(content)?.Message; 
                }
                catch {
                    // Backup if content cannot be deserialized into Cloud message
                    Content = content;
                }
            }
        }
    }

    /// <returns>Whether the operation was successfull.</returns>
    public bool IsOK => State == System.Net.HttpStatusCode.OK || State == System.Net.HttpStatusCode.NoContent || State == System.Net.HttpStatusCode.Accepted;

    /// <returns>Whether the operation has errored.</returns>
    public bool IsError => !IsOK;

    public override string ToString()
    {
        return $"{nameof(CloudResult)} - {nameof(State)}: {State}, Attempts: {RequestAttempts}, {nameof(Content)}: {Content}";
    }

    /// <summary>
    /// Returns the first value of the named response header, or null when there are no headers or
    /// the header is absent.
    /// </summary>
    public string? TryGetHeaderValue(string name)
    {
        if (Headers == null)
            return null;

        if (Headers.TryGetValues(name, out var headerValues))
            return System.Linq.Enumerable.FirstOrDefault(headerValues);

        return null;
    }
}
