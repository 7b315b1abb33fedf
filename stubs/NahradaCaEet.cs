// Stand-in for the CA EET (the certification authority's API for follow-up certificates), for the
// example in priklad/; not the real authority. It issues certificates with its own CA made at start.
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace EetCertifikat.Stubs;

/// <summary>
/// Náhrada certifikační autority EET: přihlášení tokenem JWT vydaného certifikátu, žádost
/// o následný certifikát, stav, převzetí, potvrzení převzetí a nedokončené žádosti.
/// </summary>
public sealed class NahradaCaEet : HttpMessageHandler
{
    private readonly Uri _zaklad;
    private readonly List<X509Certificate2> _vydane;
    private readonly Dictionary<string, Zadost> _zadosti = [];
    private readonly RSA _klicAutority = RSA.Create(2048);
    private readonly X509Certificate2 _autorita;

    private sealed class Zadost(X509Certificate2 vlastnik)
    {
        public X509Certificate2 Vlastnik { get; } = vlastnik;
        public string Stav { get; set; } = "INPROCESS";
        public bool Dotazano { get; set; }
    }

    /// <param name="zaklad">Základní adresa API, pod kterou autorita odpovídá.</param>
    /// <param name="vydane">Certifikáty, které autorita už vydala a které se k ní smějí přihlásit.</param>
    public NahradaCaEet(Uri zaklad, params X509Certificate2[] vydane)
    {
        _zaklad = zaklad;
        _vydane = [.. vydane];
        var ted = DateTimeOffset.Now;
        var zadost = new CertificateRequest("O=Stand-in, CN=EET Playground CA (stand-in)", _klicAutority,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        zadost.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        zadost.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        _autorita = zadost.CreateSelfSigned(ted.AddDays(-1), ted.AddYears(5));
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage pozadavek, CancellationToken ct)
    {
        var adresa = pozadavek.RequestUri!.AbsoluteUri;
        if (!adresa.StartsWith(_zaklad.AbsoluteUri, StringComparison.Ordinal))
            return Task.FromResult(Odpoved(HttpStatusCode.NotFound, new { error = "unknown path" }));
        if (Prihlaseny(pozadavek.Headers.Authorization?.Scheme == "Bearer" ? pozadavek.Headers.Authorization.Parameter : null)
            is not { } vlastnik)
            return Task.FromResult(Odpoved(HttpStatusCode.Unauthorized, new { error = "invalid token" }));

        var cesta = adresa[_zaklad.AbsoluteUri.Length..].Split('/');
        var post = pozadavek.Method == HttpMethod.Post;
        return Task.FromResult(cesta switch
        {
            ["request", "renew"] when post => Zadat(vlastnik),
            ["request", "not-finished"] when !post => Nedokoncene(vlastnik),
            ["request", var id, var krok] when _zadosti.TryGetValue(id, out var z) && z.Vlastnik == vlastnik
                => Krok(id, z, krok, post),
            ["request", _, _] => Odpoved(HttpStatusCode.NotFound, new { error = "unknown request" }),
            _ => Odpoved(HttpStatusCode.NotFound, new { error = "unknown path" }),
        });
    }

    /// <summary>
    /// Certifikát, kterým je token podepsaný: <c>x5t#S256</c> musí jmenovat vydaný certifikát,
    /// podpis RS256 se musí ověřit jeho klíčem a <c>exp</c> ještě nesmí uplynout.
    /// </summary>
    private X509Certificate2? Prihlaseny(string? jwt)
    {
        var casti = jwt?.Split('.');
        if (casti is not { Length: 3 })
            return null;
        try
        {
            using var hlavicka = JsonDocument.Parse(Base64Url.DecodeFromChars(casti[0]));
            using var telo = JsonDocument.Parse(Base64Url.DecodeFromChars(casti[1]));
            if (hlavicka.RootElement.GetProperty("alg").GetString() != "RS256"
                || telo.RootElement.GetProperty("exp").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return null;
            var otisk = hlavicka.RootElement.GetProperty("x5t#S256").GetString();
            var cert = _vydane.FirstOrDefault(c => Base64Url.EncodeToString(SHA256.HashData(c.RawData)) == otisk);
            using var klic = cert?.GetRSAPublicKey();
            return klic is not null && klic.VerifyData(Encoding.ASCII.GetBytes(casti[0] + "." + casti[1]),
                Base64Url.DecodeFromChars(casti[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                ? cert
                : null;
        }
        catch (Exception e) when (e is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    private HttpResponseMessage Zadat(X509Certificate2 vlastnik)
    {
        var id = Guid.NewGuid().ToString("N");
        _zadosti[id] = new Zadost(vlastnik);
        return Odpoved(HttpStatusCode.OK, new { reqId = id });
    }

    private HttpResponseMessage Nedokoncene(X509Certificate2 vlastnik)
    {
        var data = _zadosti.Where(z => z.Value.Vlastnik == vlastnik && z.Value.Stav != "FINISHED").Select(z => z.Key).ToList();
        return Odpoved(HttpStatusCode.OK, new { count = data.Count, data });
    }

    /// <summary>
    /// Kroky jedné žádosti: první dotaz na stav ještě hlásí „vyřizuje se“, další už „vydán“;
    /// vydaný certifikát jde převzít a převzetí potvrdit, každé jen jednou.
    /// </summary>
    private HttpResponseMessage Krok(string id, Zadost zadost, string krok, bool post)
    {
        switch (krok)
        {
            case "status" when !post:
                if (zadost.Stav == "INPROCESS" && zadost.Dotazano)
                    zadost.Stav = "ISSUED";
                zadost.Dotazano = true;
                return zadost.Stav == "INPROCESS"
                    ? Odpoved(HttpStatusCode.OK, new { reqId = id, state = zadost.Stav, pollAfterSeconds = 1 })
                    : Odpoved(HttpStatusCode.OK, new { reqId = id, state = zadost.Stav });
            case "claim-download" when post:
                if (zadost.Stav != "ISSUED")
                    return Odpoved(HttpStatusCode.Conflict, new { error = "state " + zadost.Stav });
                zadost.Stav = "DELIVERING";
                var heslo = RandomNumberGenerator.GetHexString(16, true);
                return Odpoved(HttpStatusCode.OK, new { pkcs12 = Convert.ToBase64String(Vydat(zadost.Vlastnik, heslo)), password = heslo });
            case "ack-download" when post:
                if (zadost.Stav != "DELIVERING")
                    return Odpoved(HttpStatusCode.Conflict, new { error = "state " + zadost.Stav });
                zadost.Stav = "FINISHED";
                return Odpoved(HttpStatusCode.OK, new { reqId = id, state = zadost.Stav });
            default:
                return Odpoved(HttpStatusCode.NotFound, new { error = "unknown path" });
        }
    }

    /// <summary>
    /// Vydá následný certifikát pro stejný subjekt s novým klíčem RSA, platný dva roky,
    /// a vrátí ho jako PKCS#12 s autoritou, zamčený heslem.
    /// </summary>
    private byte[] Vydat(X509Certificate2 stavajici, string heslo)
    {
        using var klic = RSA.Create(2048);
        var zadost = new CertificateRequest(stavajici.SubjectName, klic, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        zadost.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        zadost.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        var ted = DateTimeOffset.Now;
        using var vydany = zadost.Create(_autorita.SubjectName, X509SignatureGenerator.CreateForRSA(_klicAutority, RSASignaturePadding.Pkcs1),
            ted, ted.AddYears(2), RandomNumberGenerator.GetBytes(8));
        // The new certificate may sign in for its own renewal later.
        _vydane.Add(X509CertificateLoader.LoadCertificate(vydany.RawData));
        using var sKlicem = vydany.CopyWithPrivateKey(klic);
        using var autorita = X509CertificateLoader.LoadCertificate(_autorita.RawData);
        return new X509Certificate2Collection { sKlicem, autorita }.Export(X509ContentType.Pkcs12, heslo)!;
    }

    private static HttpResponseMessage Odpoved(HttpStatusCode stav, object telo) =>
        new(stav) { Content = new StringContent(JsonSerializer.Serialize(telo), Encoding.UTF8, "application/json") };

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _klicAutority.Dispose();
            _autorita.Dispose();
        }
        base.Dispose(disposing);
    }
}
