// Replaces the Certes ACME library, which can't be had here: orders, authorizations and challenges
// over the ACME protocol (RFC 8555), with the JWS-signed requests it needs.
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Certes.Acme.Resource;

namespace Certes.Acme;

public interface IOrderContext
{
    Task<IEnumerable<IAuthorizationContext>> Authorizations();

    /// <summary>Finalizes the order with a request for its names, signed by the certificate key, and downloads the chain.</summary>
    Task<CertificateChain> Generate(CsrInfo csr, IKey certificateKey);
}

public interface IAuthorizationContext
{
    Task<Authorization> Resource();
    Task<IChallengeContext> Http();
    Task<IChallengeContext> Dns();
}

public interface IChallengeContext
{
    string Token { get; }

    /// <summary>The token and the account key's thumbprint: token "." base64url(SHA-256(JWK)).</summary>
    string KeyAuthz { get; }

    /// <summary>Tells the CA the response is in place.</summary>
    Task Validate();
}

/// <summary>The signed requests of one account: nonces, JWS and problem documents.</summary>
internal sealed class AcmeClient(Uri directory, RsaKey key)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private JsonObject? _directory;
    private string? _nonce;
    private Uri? _account;

    public RsaKey Key => key;

    public async Task<Uri> EndpointAsync(string name)
    {
        _directory ??= JsonNode.Parse(await Http.GetStringAsync(directory))!.AsObject();
        return new Uri(_directory[name]?.GetValue<string>() ?? throw new AcmeException($"The CA's directory has no {name}."));
    }

    /// <summary>newAccount, signed with the key itself; the account's URL signs everything after.</summary>
    public async Task RegisterAsync(JsonObject payload)
    {
        var (location, _) = await PostAsync(await EndpointAsync("newAccount"), payload, jwk: true);
        _account = location ?? throw new AcmeException("The CA didn't return the account's URL.");
    }

    /// <summary>Fetches a resource with POST-as-GET.</summary>
    public async Task<T> ResourceAsync<T>(Uri url)
        => JsonSerializer.Deserialize<T>((await PostAsync(url, null)).Body, Json)
           ?? throw new AcmeException($"The CA returned nothing for {url}.");

    /// <summary>A JWS-signed POST; a null payload is POST-as-GET. A badNonce is tried once more with the new nonce.</summary>
    public async Task<(Uri? Location, string Body)> PostAsync(Uri url, JsonObject? payload, bool jwk = false, string? accept = null)
    {
        for (var attempt = 0; ; attempt++)
        {
            var nonce = _nonce ?? await NewNonceAsync();
            _nonce = null;
            // The algorithm is fixed at RS256 and only an RSA key signs here, while Certes also
            // signs with elliptic-curve account keys.
            var header = new JsonObject { ["alg"] = "RS256", ["nonce"] = nonce, ["url"] = url.AbsoluteUri };
            if (jwk) header["jwk"] = key.Jwk();
            else header["kid"] = (_account ?? throw new AcmeException("There's no account yet: call NewAccount or Account first.")).AbsoluteUri;

            var protected64 = Base64Url.Encode(Encoding.UTF8.GetBytes(header.ToJsonString()));
            var payload64 = payload is null ? "" : Base64Url.Encode(Encoding.UTF8.GetBytes(payload.ToJsonString()));
            var jws = new JsonObject
            {
                ["protected"] = protected64,
                ["payload"] = payload64,
                ["signature"] = Base64Url.Encode(key.Sign(protected64 + "." + payload64)),
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(jws.ToJsonString()) };
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/jose+json");
            if (accept is not null) req.Headers.Accept.ParseAdd(accept);
            using var resp = await Http.SendAsync(req);
            if (resp.Headers.TryGetValues("Replay-Nonce", out var fresh)) _nonce = fresh.First();
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
                return (resp.Headers.Location is { } l ? new Uri(url, l) : null, body);

            var (type, detail) = Problem(body);
            if (type == "urn:ietf:params:acme:error:badNonce" && attempt == 0) continue;
            throw new AcmeException(detail ?? $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
        }
    }

    private async Task<string> NewNonceAsync()
    {
        using var req = new HttpRequestMessage(HttpMethod.Head, await EndpointAsync("newNonce"));
        using var resp = await Http.SendAsync(req);
        return resp.Headers.TryGetValues("Replay-Nonce", out var n) ? n.First() : throw new AcmeException("The CA gave no nonce.");
    }

    private static (string? Type, string? Detail) Problem(string body)
    {
        try
        {
            var problem = JsonNode.Parse(body);
            return (problem?["type"]?.GetValue<string>(), problem?["detail"]?.GetValue<string>());
        }
        catch (JsonException) { return (null, null); }
    }
}

/// <summary>An order as the CA describes it.</summary>
internal sealed class Order
{
    public string Status { get; set; } = "";
    public List<Identifier> Identifiers { get; set; } = [];
    public List<string> Authorizations { get; set; } = [];
    public string Finalize { get; set; } = "";
    public string? Certificate { get; set; }
    public AcmeError? Error { get; set; }
}

internal sealed class OrderContext(AcmeClient client, Uri location) : IOrderContext
{
    public async Task<IEnumerable<IAuthorizationContext>> Authorizations()
        => (await client.ResourceAsync<Order>(location)).Authorizations
           .Select(a => (IAuthorizationContext)new AuthorizationContext(client, new Uri(a))).ToList();

    public async Task<CertificateChain> Generate(CsrInfo csr, IKey certificateKey)
    {
        var order = await client.ResourceAsync<Order>(location);
        var names = order.Identifiers.Select(i => i.Value).ToList();
        // The subject holds only CN, falling back to the order's first name; the other CsrInfo
        // fields are ignored, unlike Certes, which puts them in the subject. A key that isn't an
        // RsaKey fails this cast.
        var request = new CertificateRequest("CN=" + (csr.CommonName ?? names[0]), ((RsaKey)certificateKey).Rsa,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var name in names) san.AddDnsName(name);
        request.CertificateExtensions.Add(san.Build());
        await client.PostAsync(new Uri(order.Finalize), new JsonObject { ["csr"] = Base64Url.Encode(request.CreateSigningRequest()) });

        // The CA may take a while to issue: the order is "processing" until then.
        order = await client.ResourceAsync<Order>(location);
        for (var attempt = 0; order.Status != "valid"; attempt++)
        {
            if (order.Status == "invalid")
                throw new AcmeException("The order failed: " + (order.Error?.Detail ?? "no detail given"));
            if (attempt == 30) throw new AcmeException("The CA didn't issue the certificate in time.");
            await Task.Delay(TimeSpan.FromSeconds(2));
            order = await client.ResourceAsync<Order>(location);
        }

        var (_, pem) = await client.PostAsync(new Uri(order.Certificate ?? throw new AcmeException("The order has no certificate.")),
            null, accept: "application/pem-certificate-chain");
        var certificates = Regex.Matches(pem, "-----BEGIN CERTIFICATE-----.*?-----END CERTIFICATE-----", RegexOptions.Singleline)
            .Select(m => new PemCertificate(m.Value)).ToList();
        if (certificates.Count == 0) throw new AcmeException("The CA's download held no certificate.");
        return new CertificateChain(certificates[0], certificates.Skip(1).ToList());
    }
}

internal sealed class AuthorizationContext(AcmeClient client, Uri url) : IAuthorizationContext
{
    public Task<Authorization> Resource() => client.ResourceAsync<Authorization>(url);

    public Task<IChallengeContext> Http() => ChallengeAsync("http-01");

    public Task<IChallengeContext> Dns() => ChallengeAsync("dns-01");

    private async Task<IChallengeContext> ChallengeAsync(string type)
    {
        var authorization = await Resource();
        // A challenge type the CA doesn't offer throws here, whereas the Certes lookup returns
        // null.
        var challenge = authorization.Challenges.FirstOrDefault(c => c.Type == type)
            ?? throw new AcmeException($"The CA offers no {type} challenge for {authorization.Identifier.Value}.");
        return new ChallengeContext(client, new Uri(challenge.Url), challenge.Token);
    }
}

internal sealed class ChallengeContext(AcmeClient client, Uri url, string token) : IChallengeContext
{
    public string Token => token;

    public string KeyAuthz => client.Key.KeyAuthorization(token);

    /// <summary>
    /// Returns no challenge resource and throws when the CA marks the challenge invalid, unlike
    /// Certes, whose Validate returns the Challenge it gets back.
    /// </summary>
    public async Task Validate()
    {
        var (_, body) = await client.PostAsync(url, new JsonObject());
        var challenge = JsonNode.Parse(body);
        if (challenge?["status"]?.GetValue<string>() == "invalid")
            throw new AcmeException("The challenge failed: " + (challenge["error"]?["detail"]?.GetValue<string>() ?? "no detail given"));
    }
}
