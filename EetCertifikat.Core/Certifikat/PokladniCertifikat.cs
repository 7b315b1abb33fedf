/*
 * Loads a PKCS#12 (.p12) file with BouncyCastle and converts its key and certificates into .NET
 * types. The object keeps the leaf certificate, the RSA private key and a CA chain without
 * duplicates, and owns all three until Dispose releases them. Otevrit is the only way to build an
 * instance; OtevritSoubor only reads the file and calls it. Load failures become
 * CertifikatException with a Czech hint for the user. The other members only read these three
 * objects, covering certificate details, playground detection, PEM export, checks that the key
 * matches the certificate, and an RS256 JWT whose header carries the leaf's SHA-256 thumbprint.
 */
using System.Buffers;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace EetCertifikat.Core.Certifikat;

/// <summary>
/// Pokladní certifikát pro EET: soukromý klíč RSA a řetěz CA.
/// </summary>
public sealed class PokladniCertifikat : IDisposable
{
    /// <summary>
    /// The certificate stored under the same alias as the private key, and never part of RetezCa.
    /// </summary>
    private readonly X509Certificate2 _leaf;

    private readonly RSA _klic;

    /// <summary>
    /// The value is not compared as text; MaPolitiku DER-encodes it and searches for the resulting
    /// bytes.
    /// </summary>
    private const string PolitikaPlaygroundu = "1.2.203.19122063.10.2.102.0.1";
    private const string OidPolitikCertifikatu = "2.5.29.32";

    private PokladniCertifikat(X509Certificate2 leaf, RSA klic, IReadOnlyList<X509Certificate2> ca)
    {
        _leaf = leaf;
        _klic = klic;
        RetezCa = ca;
    }

    public IReadOnlyList<X509Certificate2> RetezCa { get; }

    internal byte[] Der => _leaf.RawData;

    internal RSA Klic => _klic;

    // ------------------------------------------------------------------
    // Informace pro hlášku o nahrání a pro diagnostiku.
    // ------------------------------------------------------------------

    /// <summary>EIC z jména subjektu certifikátu.</summary>
    public string Eic => _leaf.GetNameInfo(X509NameType.SimpleName, false);
    /// <summary>
    /// A null EIC is treated as an empty string, so it fails; the pattern requires CZ plus 8 to 10
    /// digits, e.g. CZ12345678 passes and CZ1234567 fails.
    /// </summary>
    public bool EicMaPlatnyTvar => Regex.IsMatch(Eic ?? "", @"^CZ\d{8,10}$");

    public string Subjekt => _leaf.Subject;

    public string Vydavatel => _leaf.Issuer;

    /// <summary>Certifikát z testovacího prostředí (playground).</summary>
    public bool Neprodukcni
    {
        get
        {
            // OID testovací politiky certifikátu.
            if (MaPolitiku(PolitikaPlaygroundu)) return true;

            // Zpravidla totéž podle názvu vydavatele.
            if (Vydavatel.Contains("playground", StringComparison.OrdinalIgnoreCase)) return true;

            // The last check looks through the CA chain, so a playground subject on any CA
            // certificate also counts as non-production.
            return RetezCa.Any(c => c.Subject.Contains("playground", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Hledá zakódované OID politiky v rozšíření politik certifikátu (2.5.29.32).
    /// </summary>
    private bool MaPolitiku(string oid)
    {
        X509Extension? rozsireni = _leaf.Extensions[OidPolitikCertifikatu];
        // Without a certificate policies extension, no policy can match.
        if (rozsireni is null) return false;

        // The OID is encoded as a whole DER element with tag and length, then searched as raw
        // bytes in the extension value without parsing its policy structure.
        var hodnota = new AsnWriter(AsnEncodingRules.DER);
        hodnota.WriteObjectIdentifier(oid);
        return Obsahuje(rozsireni.RawData, hodnota.Encode());
    }

    private static bool Obsahuje(byte[] kde, byte[] co)
    {
        // Sliding window over every start offset that keeps the needle inside the haystack; if the
        // needle is longer, the loop never runs and the result is false.
        for (var i = 0; i + co.Length <= kde.Length; i++)
        {
            if (kde.AsSpan(i, co.Length).SequenceEqual(co)) return true;
        }

        return false;
    }

    public string SerioveCislo => _leaf.SerialNumber;
    public string Otisk => _leaf.Thumbprint;
    public DateTime PlatnyOd => _leaf.NotBefore;
    public DateTime PlatnyDo => _leaf.NotAfter;
    public int VelikostKlice => _klic.KeySize;

    /// <summary>Kolik dní je do konce platnosti – pro upozornění před výpadkem evidence.</summary>
    public int DnuDoKoncePlatnosti => (int)Math.Round((PlatnyDo - DateTime.Now).TotalDays);

    // ------------------------------------------------------------------
    // Export do PEM.
    // ------------------------------------------------------------------

    public string CertifikatPem => _leaf.ExportCertificatePem();

    /// <summary>
    /// Unencrypted PKCS#8 key in PEM form, with no password.
    /// </summary>
    public string PrivatniKlicPem =>
        new(PemEncoding.Write("PRIVATE KEY".AsSpan(), _klic.ExportPkcs8PrivateKey()));

    /// <summary>
    /// CA certificates are joined by a newline; an empty chain yields an empty string.
    /// </summary>
    public string RetezCaPem => string.Join('\n', RetezCa.Select(c => c.ExportCertificatePem()));

    // ------------------------------------------------------------------
    // Načtení z .p12. BouncyCastle → System.Security.Cryptography.
    // ------------------------------------------------------------------

    public static PokladniCertifikat Otevrit(byte[] obsah, string heslo)
    {
        Pkcs12Store sklad;

        try
        {
            sklad = new Pkcs12StoreBuilder().Build();
            using var ms = new MemoryStream(obsah);
            sklad.Load(ms, (heslo ?? "").ToCharArray());
        }
        catch (Exception e) when (e is IOException or ArgumentException or InvalidCastException)
        {
            throw new CertifikatException(
                "Heslo k certifikátu nesouhlasí, nebo je soubor poškozený.",
                "Je to heslo, které Vám portál ukázal při stahování certifikátu. " +
                "Pokud jste si ho nezapsali, je potřeba vydat nový certifikát.", e);
        }

        // Takes the first alias with a private key; any further key entries are ignored.
        string? alias = sklad.Aliases.FirstOrDefault(sklad.IsKeyEntry);
        if (alias is null)
        {
            throw new CertifikatException(
                "Soubor neobsahuje soukromou část certifikátu.",
                "Nejspíš jde o jiný soubor, než který portál nabídl ke stažení. Zkuste prosím stáhnout certifikát znovu.");
        }

        // Only RSA keys with CRT parameters are accepted; any other key type ends in an exception
        // here.
        if (sklad.GetKey(alias).Key is not RsaPrivateCrtKeyParameters bc)
        {
            throw new CertifikatException(
                "Soukromý klíč v souboru nejde použít.",
                "Certifikát možná není typu RSA, se kterým Lanrivan pracuje.");
        }

        var klic = RSA.Create();
        klic.ImportParameters(DotNetUtilities.ToRSAParameters(bc));

        var leaf = DoNet(sklad.GetCertificate(alias));

        // Bez duplicit a bez koncového certifikátu v řetězci.
        var chain = new List<X509Certificate2>();
        // The first element of the alias chain is the leaf itself and is skipped; a missing chain
        // is treated as empty.
        foreach (var z in (sklad.GetCertificateChain(alias) ?? Array.Empty<X509CertificateEntry>()).Skip(1))
        {
            chain.Add(DoNet(z));
        }

        // Standalone certificate entries are added too, whether or not they belong to the key's
        // chain.
        foreach (var aliasCa in sklad.Aliases.Where(sklad.IsCertificateEntry))
        {
            chain.Add(DoNet(sklad.GetCertificate(aliasCa)));
        }

        // DistinctBy keeps the first certificate for each thumbprint, and the filter removes the
        // leaf if it also appeared among the certificate entries.
        var bezDuplic = chain.DistinctBy(c => c.Thumbprint)
            .Where(c => c.Thumbprint != leaf.Thumbprint)
            .ToList();

        return new PokladniCertifikat(leaf, klic, bezDuplic);
    }

    private static X509Certificate2 DoNet(X509CertificateEntry zaznam)
        => X509CertificateLoader.LoadCertificate(zaznam.Certificate.GetEncoded());

    public static PokladniCertifikat OtevritSoubor(string cesta, string heslo) =>
        Otevrit(File.ReadAllBytes(cesta), heslo);

    /// <summary>
    /// Odpovídá soukromý klíč z <c>.p12</c> veřejnému klíči koncového certifikátu?
    /// </summary>
    public bool KlicOdpovidaCertifikatu()
    {
        using RSA? verejny = _leaf.GetRSAPublicKey();
        // Compares the DER SubjectPublicKeyInfo of both sides; a leaf without an RSA public key
        // yields false.
        return verejny is not null &&
               verejny.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(_klic.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// SHA-256 otisk DER koncového certifikátu v base64url, pro hlavičku <c>x5t#S256</c>.
    /// </summary>
    public string OtiskSha256Base64Url => Base64Url(SHA256.HashData(_leaf.RawData));

    /// <summary>
    /// Krátkodobý autentizační token (JWT) podepsaný RS256. Výchozí platnost jsou 4 minuty, nejvýše 5 minut.
    /// </summary>
    public string VytvoritJwt(TimeSpan? platnost = null)
    {
        var doba = platnost ?? TimeSpan.FromMinutes(4);
        if (doba > TimeSpan.FromMinutes(5))
            throw new ArgumentOutOfRangeException(nameof(platnost), "CA EET odmítá tokeny s platností delší než 5 minut.");

        var ted = DateTimeOffset.UtcNow;
        // Unix seconds; e.g. iat 1000 with the default 4 minutes gives exp 1240.
        long vystaveno = ted.ToUnixTimeSeconds(), platnostDo = ted.Add(doba).ToUnixTimeSeconds();

        // The JSON is built by interpolation; the thumbprint is base64url and needs no escaping.
        var hlavicka = Base64Url(Encoding.UTF8.GetBytes(
            $$"""{"alg":"RS256","typ":"JWT","x5t#S256":"{{OtiskSha256Base64Url}}"}"""));
        var telo = Base64Url(Encoding.UTF8.GetBytes($$"""{"iat":{{vystaveno}},"exp":{{platnostDo}}}"""));
        // The signing input is the two base64url parts joined by a dot; they contain only ASCII
        // characters.
        var zaklad = Encoding.ASCII.GetBytes(hlavicka + "." + telo);
        // PKCS#1 v1.5 padding with SHA-256 is what the header's RS256 declares.
        var podpis = Base64Url(_klic.SignData(zaklad, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return $"{hlavicka}.{telo}.{podpis}";
    }

    /// <summary>
    /// Converts standard base64 to base64url without padding, so + becomes -, / becomes _ and
    /// trailing = characters are dropped.
    /// </summary>
    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Ověří, že soukromý klíč umí podepisovat — potvrdí propojení certifikátu s klíčem v <c>.p12</c>.</summary>
    public bool KlicUmiPodepsat()
    {
        try
        {
            // Signs with the private key and verifies with the leaf's public key, so the result is
            // true only for a usable, matching pair.
            var data = "kontrola podpisu EET"u8.ToArray();
            var podpis = _klic.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var verejny = _leaf.GetRSAPublicKey();
            return verejny is not null &&
                   verejny.VerifyData(data, podpis, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            // Any failure while signing or verifying is reported as false instead of an exception.
            return false;
        }
    }

    public void Dispose()
    {
        _klic.Dispose();
        _leaf.Dispose();
        // The chain certificates are disposed too, so RetezCa entries must not be used after
        // Dispose.
        foreach (var c in RetezCa) c.Dispose();
    }
}
