/*
 * Login methods written to JSON by name, such as "SAML", not by number.
 */
using System.Text.Json.Serialization;

namespace BellaRia.Base;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LoginMethods
{
	Login,
	Register,
	SAML
}
