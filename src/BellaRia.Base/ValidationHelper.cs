/*
 * Checks user-entered values before they are sent to the service.
 */
using System;
using System.Text.RegularExpressions;

namespace BellaRia.Base;

public static class ValidationHelper
{
    private const int MAX_EMAIL_LENGTH = 254;
    private const int MAX_LOCAL_PART_LENGTH = 64;

    // local part: dot-separated runs of the characters RFC 5322 allows unquoted;
    // domain: dot-separated labels of letters, digits and inner hyphens, ending in a label of
    // at least two letters
    private static readonly Regex EmailPattern = new Regex(
        @"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*@([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)+[A-Za-z]{2,63}$",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(250));

    /// <summary>
    /// True for an address of the plain form local@domain.tld (no quoted local parts, comments or
    /// IP-literal domains), at most 254 characters long with a local part of at most 64. Leading
    /// or trailing whitespace makes it invalid.
    /// </summary>
    public static bool IsValidEmail(string email)
    {
        if (string.IsNullOrEmpty(email) || email.Length > MAX_EMAIL_LENGTH)
            return false;

        var at = email.IndexOf('@');
        if (at <= 0 || at > MAX_LOCAL_PART_LENGTH)
            return false;

        try
        {
            return EmailPattern.IsMatch(email);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }
}
