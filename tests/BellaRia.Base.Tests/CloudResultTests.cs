/*
 * Pins how CloudResult reads a status code and body: which codes count as success, and how an
 * error body is reduced to its Message field or kept as raw text.
 */
using System.Net;
using Xunit;

namespace BellaRia.Base.Tests;

public class CloudResultTests
{
	[Theory]
	[InlineData(HttpStatusCode.BadRequest, "{\"Message\":\"x\"}", "x")]
	[InlineData(HttpStatusCode.Created, "{\"Message\":\"x\"}", "x")]    // 201 is an error too
	[InlineData(HttpStatusCode.InternalServerError, "oops", "oops")]  // unparseable: kept raw
	[InlineData(HttpStatusCode.NotFound, "null", null)]
	[InlineData(HttpStatusCode.NotFound, null, null)]
	[InlineData(HttpStatusCode.OK, "{\"Message\":\"x\"}", "{\"Message\":\"x\"}")] // success kept as is
	public void Content_ReducesErrorBodiesToMessage(HttpStatusCode code, string body, string expected)
	{
		// Only the code and body matter here. On error, a JSON object yields its Message, and a
		// literal null or a missing body gives null. A 200 body comes back untouched.
		Assert.Equal(expected, new CloudResult(code, null, 1, body).Content);
	}

	[Theory]
	[InlineData(200, true)]
	[InlineData(202, true)]
	[InlineData(204, true)]
	[InlineData(201, false)]
	[InlineData(206, false)]
	[InlineData(404, false)]
	public void IsOK_OnlyFor200_202_204(int code, bool ok)
	{
		// IsError must be the exact negation of IsOK, so 201 and 206 count as errors even though
		// they are 2xx codes.
		var result = new CloudResult((HttpStatusCode)code, null, 1, null);
		Assert.Equal(ok, result.IsOK);
		Assert.Equal(!ok, result.IsError);
	}
}
