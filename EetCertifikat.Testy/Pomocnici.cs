/*
 * Builds test material: a PKCS#12 holding a certificate issued by a freshly generated certificate
 * authority, temporary folders, and the path to the sample installation. The repository root is
 * found by climbing from the program's folder to the directory holding EetCertifikat.sln.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EetCertifikat.Testy;

/// <summary>Pomůcky testů: pokladní certifikáty v .p12 a dočasné složky.</summary>
internal static class Pomocnici
{
    /// <summary>
    /// Certifikát podepsaný vlastní autoritou a uložený s heslem do PKCS#12 spolu s autoritou.
    /// </summary>
    public static byte[] Pkcs12(string heslo, string eic = "CZ00000019", string autorita = "CN=EET Playground CA",
        int zacatek = -1, int konec = 365)
    {
        var ted = DateTimeOffset.Now;
        using var klicAutority = RSA.Create(2048);
        var zadostAutority = new CertificateRequest(autorita, klicAutority, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The basic-constraints extension marks this certificate as an authority, which it needs
        // to issue the leaf certificate.
        zadostAutority.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = zadostAutority.CreateSelfSigned(ted.AddYears(-2), ted.AddYears(2));

        using var klic = RSA.Create(2048);
        var zadost = new CertificateRequest($"CN={eic}", klic, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The leaf is valid from zacatek to konec days after now. With the defaults that is
        // yesterday until a year ahead, and a negative konec gives an expired certificate. The
        // serial number is 8 random bytes.
        using var list = zadost.Create(ca, ted.AddDays(zacatek), ted.AddDays(konec), RandomNumberGenerator.GetBytes(8));
        // The certificate issued by the authority has no private key, so the key is attached here
        // to make it exportable with the key.
        using var sKlicem = list.CopyWithPrivateKey(klic);
        // Reloading from RawData keeps only the authority's public certificate, so its private key
        // is not put into the PKCS#12.
        using var jenAutorita = X509CertificateLoader.LoadCertificate(ca.RawData);
        return new X509Certificate2Collection { sKlicem, jenAutorita }.Export(X509ContentType.Pkcs12, heslo)!;
    }

    public static string Slozka()
    {
        // A GUID in the name gives every call a fresh, empty folder.
        var slozka = Path.Combine(Path.GetTempPath(), "eet-testy-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(slozka);
        return slozka;
    }

    /// <summary>Složka stand-inu instalace v repozitáři.</summary>
    public static string StubInstalace => Path.Combine(Koren, "stubs", "instalace");

    private static string Koren
    {
        get
        {
            var slozka = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(slozka.FullName, "EetCertifikat.sln")))
                slozka = slozka.Parent!;
            return slozka.FullName;
        }
    }
}
