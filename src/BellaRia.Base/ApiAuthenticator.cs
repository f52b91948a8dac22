/*
 * Callback given an outgoing HttpRequestMessage and a totpCode.
 */
using System.Net.Http;

namespace BellaRia.Base;

public delegate void ApiAuthenticator(HttpRequestMessage request, string totpCode);
