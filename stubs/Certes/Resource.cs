// Replaces the Certes ACME library, which can't be had here: the ACME resources AcmeService reads.
namespace Certes.Acme.Resource;

public enum AuthorizationStatus { Pending, Valid, Invalid, Deactivated, Expired, Revoked }

public sealed class Identifier
{
    public string Value { get; set; } = "";
}

/// <summary>A problem the CA reports.</summary>
public sealed class AcmeError
{
    public string? Detail { get; set; }
}

public sealed class Challenge
{
    public string Type { get; set; } = "";
    public string Url { get; set; } = "";
    public string Token { get; set; } = "";
    public AcmeError? Error { get; set; }
}

/// <summary>The CA's view of one name in an order.</summary>
public sealed class Authorization
{
    public AuthorizationStatus? Status { get; set; }
    public Identifier Identifier { get; set; } = new();
    public IList<Challenge> Challenges { get; set; } = [];
}
