/*
 * Holds one issued OAuth token's bookkeeping: which application and authorization it belongs to,
 * its subject, type and status, and its creation, expiry and redemption times. The dates are
 * nullable, so a missing time stays null instead of a default date. Properties holds
 * System.Text.Json elements.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BellaRia.Base;

public class OAuthToken
{
    public string ApplicationId { get; set; }
    public string AuthorizationId { get; set; }
    public string ReferenceId { get; set; }
    public string Status { get; set; }
    public string Subject { get; set; }
    public string Type { get; set; }
    public DateTimeOffset? CreationDate { get; set; }
    public DateTimeOffset? ExpirationDate { get; set; }
    public DateTimeOffset? RedemptionDate { get; set; }
    public Dictionary<string, JsonElement> Properties { get; set; }
}
