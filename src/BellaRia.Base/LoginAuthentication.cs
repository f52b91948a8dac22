/*
 * Base for login credentials. System.Text.Json writes a "password" or "sessionToken" discriminator
 * so the concrete type is restored on read, and each subclass decides whether it can be used for
 * login or registration.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

[JsonDerivedType(typeof(PasswordLogin), typeDiscriminator: "password")]
[JsonDerivedType(typeof(SessionTokenLogin), typeDiscriminator: "sessionToken")]
public abstract class LoginAuthentication
{
    [System.Text.Json.Serialization.JsonIgnore]
    public abstract bool IsValidForLogin { get; }

    [System.Text.Json.Serialization.JsonIgnore]
    public abstract bool IsValidForRegistration { get; }
}
