namespace ExchangeCertManager.Services;

/// <summary>
/// What goes into a certificate signing request: the names it covers, its key size and the optional
/// subject details.
/// </summary>
public sealed record CsrRequest(
    string Server,
    string CommonName,
    IReadOnlyList<string> Domains,
    string FriendlyName,
    int KeySize,
    string? Organisation = null,
    string? OrganisationalUnit = null,
    string? City = null,
    string? County = null,
    string? Country = null);
