namespace ExchangeCertManager.Models;

/// <summary>
/// How the ACME CA's domain-ownership challenge is answered:
/// <list type="bullet">
///   <item><c>Http01</c>: the token is served over HTTP;</item>
///   <item><c>Dns01Manual</c>: the user publishes the <c>_acme-challenge</c> TXT record by hand;</item>
///   <item><c>Dns01Cloudflare</c>: the TXT record is published via Cloudflare.</item>
/// </list>
/// </summary>
public enum AcmeChallengeType
{
    /// <summary>
    /// Values are implicit, so Http01 is 0 and is the default for an unset field.
    /// </summary>
    Http01,
    Dns01Manual,
    Dns01Cloudflare,
}
