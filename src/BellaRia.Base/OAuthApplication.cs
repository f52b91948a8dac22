/*
 * Holds an OAuth client registration: its ids and secret, its type and consent mode, and its
 * allowed permissions, redirect targets and requirements. There are no JSON name attributes, so
 * each serializer uses the property names under its own naming settings. Properties holds
 * System.Text.Json elements, which ties that field to System.Text.Json.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BellaRia.Base;

public class OAuthApplication
{
    public string Id { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public string ClientType { get; set; }
    public string DisplayName { get; set; }
    public string ConsentType { get; set; }
    public List<string> Permissions { get; set; }
    public List<string> PostLogoutRedirectUris { get; set; }
    public List<string> RedirectUris { get; set; }
    public List<string> Requirements { get; set; }
    public Dictionary<string, JsonElement> Properties { get; set; }
}
