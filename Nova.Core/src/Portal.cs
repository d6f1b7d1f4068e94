/*
 * Portal account and browser-login records, plus an IO exception carrying the HTTP status.
 */
using System.Net;

namespace Nova.Core;

public sealed record PortalAccount(int Id, string Username);
public sealed record AccountResponse(PortalAccount Account);

public sealed record BrowserLogin(Uri Url, string Id, string Verifier, int ExpiresIn)
{
    /// <summary>
    /// The first eight characters of Id, upper-cased.
    /// </summary>
    public string Code => Id[..8].ToUpperInvariant();
}

public sealed class PortalAccountException(string message, HttpStatusCode status)
    : IOException(message)
{
    public HttpStatusCode Status { get; } = status;
}
