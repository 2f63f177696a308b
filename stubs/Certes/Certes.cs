// Replaces the Certes ACME library, which can't be had here: the account, keys and certificate
// types that AcmeService uses, over the ACME protocol (RFC 8555).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Certes.Acme;

namespace Certes;

/// <summary>The ACME directories of Let's Encrypt.</summary>
public static class WellKnownServers
{
    public static Uri LetsEncryptV2 { get; } = new("https://acme-v02.api.letsencrypt.org/directory");
    public static Uri LetsEncryptStagingV2 { get; } = new("https://acme-staging-v02.api.letsencrypt.org/directory");
}

public enum KeyAlgorithm { RS256 }

/// <summary>A private key: the account's, or a certificate's.</summary>
public interface IKey
{
    /// <summary>The key as PKCS#8 PEM.</summary>
    string ToPem();

    /// <summary>The dns-01 TXT value for a challenge token: base64url(SHA-256(key authorization)).</summary>
    string DnsTxt(string token);
}

public static class KeyFactory
{
    public static IKey NewKey(KeyAlgorithm algorithm) => new RsaKey(RSA.Create(2048));

    public static IKey FromPem(string pem)
    {
        var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        return new RsaKey(rsa);
    }
}

/// <summary>An RSA key, signing RS256.</summary>
internal sealed class RsaKey(RSA rsa) : IKey
{
    public RSA Rsa { get; } = rsa;

    public string ToPem() => Rsa.ExportPkcs8PrivateKeyPem();

    /// <summary>The public key as a JWK, its members in the order RFC 7638 hashes them.</summary>
    public JsonObject Jwk()
    {
        var p = Rsa.ExportParameters(false);
        return new JsonObject { ["e"] = Base64Url.Encode(p.Exponent!), ["kty"] = "RSA", ["n"] = Base64Url.Encode(p.Modulus!) };
    }

    /// <summary>RFC 7638 thumbprint of the JWK.</summary>
    public string Thumbprint() => Base64Url.Encode(SHA256.HashData(Encoding.UTF8.GetBytes(Jwk().ToJsonString())));

    public string KeyAuthorization(string token) => token + "." + Thumbprint();

    public string DnsTxt(string token) => Base64Url.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(KeyAuthorization(token))));

    public byte[] Sign(string data) => Rsa.SignData(Encoding.ASCII.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
}

internal static class Base64Url
{
    public static string Encode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>What goes into the certificate request besides the order's names.</summary>
public sealed class CsrInfo
{
    public string? CommonName { get; set; }
}

/// <summary>One certificate of a downloaded chain.</summary>
public sealed class PemCertificate(string pem)
{
    public string ToPem() => pem;
}

/// <summary>The issued certificate and the certificates that issued it, as the CA sent them.</summary>
public sealed class CertificateChain(PemCertificate certificate, IList<PemCertificate> issuers)
{
    public PemCertificate Certificate { get; } = certificate;
    public IList<PemCertificate> Issuers { get; } = issuers;
}

/// <summary>An ACME problem document, or an order or challenge that failed.</summary>
public sealed class AcmeException(string message) : Exception(message);

/// <summary>An ACME account at one CA directory.</summary>
public sealed class AcmeContext
{
    private readonly AcmeClient _client;

    /// <summary>A context with a new account key; register it with NewAccount.</summary>
    public AcmeContext(Uri directory) : this(directory, KeyFactory.NewKey(KeyAlgorithm.RS256)) { }

    public AcmeContext(Uri directory, IKey accountKey)
    {
        AccountKey = accountKey;
        _client = new AcmeClient(directory, (RsaKey)accountKey);
    }

    public IKey AccountKey { get; }

    public Task NewAccount(string email, bool termsOfServiceAgreed) => _client.RegisterAsync(new JsonObject
    {
        ["termsOfServiceAgreed"] = termsOfServiceAgreed,
        ["contact"] = new JsonArray("mailto:" + email),
    });

    /// <summary>Binds to the account that already exists for the key.</summary>
    public Task Account() => _client.RegisterAsync(new JsonObject { ["onlyReturnExisting"] = true });

    public async Task<IOrderContext> NewOrder(IList<string> names)
    {
        var identifiers = new JsonArray(names.Select(n => (JsonNode)new JsonObject { ["type"] = "dns", ["value"] = n }).ToArray());
        var (location, _) = await _client.PostAsync(await _client.EndpointAsync("newOrder"), new JsonObject { ["identifiers"] = identifiers });
        return new OrderContext(_client, location ?? throw new AcmeException("The CA didn't say where the new order is."));
    }
}
