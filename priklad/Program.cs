/*
 * Console example: it opens a .p12, makes a trial EET submission, then renews the certificate.
 * Both calls go to local replacements from EetCertifikat.Stubs, passed in as HTTP handlers, so
 * nothing reaches the real services. The exit code is 0 on success, 1 when the certificate or the
 * renewal fails, and 2 for bad arguments.
 */
using System.Security.Cryptography.X509Certificates;
using EetCertifikat.Core.Certifikat;
using EetCertifikat.Core.Eet;
using EetCertifikat.Core.Obnova;
using EetCertifikat.Core.Zpravy;
using EetCertifikat.Stubs;

namespace EetCertifikat.Priklad;

/// <summary>
/// Příklad volání Core: zkušební odeslání tržby a obnova certifikátu, obojí proti náhradám
/// ze složky stubs/ (služba EET a CA EET).
/// </summary>
internal static class Program
{
    private const string Playground = "https://pg.trzbyeet.gov.cz/eet/services/EETServiceSOAP/v4";

    private static async Task<int> Main(string[] args)
    {
        // Exactly three arguments are required, and the third must parse as an int unit ID.
        // Otherwise usage is printed and 2 is returned.
        if (args.Length != 3 || !int.TryParse(args[2], out var idJednotky))
        {
            Console.Error.WriteLine("Použití: dotnet run --project priklad -- <soubor .p12> <heslo> <ID evidenční jednotky>");
            return 2;
        }

        PokladniCertifikat cert;
        // A certificate that fails to open prints the message and advice and ends with 1.
        try { cert = PokladniCertifikat.OtevritSoubor(args[0], args[1]); }
        catch (CertifikatException e)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine(e.CoSTim);
            return 1;
        }
        // The using comes after the try because cert is assigned inside it.
        using var _ = cert;
        Console.WriteLine($"Certifikát {cert.Eic}, platný do {cert.PlatnyDo:d. M. yyyy}");

        using var sluzba = new NahradaSluzbyEet();
        var zkouska = await ZkusebniOdeslani.OdeslatAsync(Playground, ZkusebniOdeslani.Udaje(cert.Eic, idJednotky), cert,
            Zapisnik.DoPameti(), sluzba);
        Console.WriteLine($"Zkušební odeslání: {(zkouska.Prijato ? "přijato" : "nepřijato")}, " +
                          $"kód {zkouska.Kod ?? zkouska.KodChyby?.ToString() ?? "žádný"}{(zkouska.TextChyby is { } t ? " – " + t : "")}");
        foreach (var varovani in zkouska.Vsechna)
            Console.WriteLine("  varování: " + varovani);
        if (!zkouska.Prijato)
            Console.WriteLine($"  {zkouska.Chyba}\n  {zkouska.CoSTim}");

        Console.WriteLine("Čas na obnovu: " + (ObnovaCaEet.JeCasNaObnovu(cert) ? "ano" : "ne"));
        var adresa = new Uri(ObnovaCaEet.AdresaProstredi(ProstrediCaEet.Zkusebni));
        // The replacement CA uses the trial environment's address and only the public part of the
        // current certificate, parsed from its PEM.
        using var obnova = new ObnovaCaEet(ProstrediCaEet.Zkusebni,
            new HttpClient(new NahradaCaEet(adresa, X509Certificate2.CreateFromPem(cert.CertifikatPem))));
        // Vypis prints each progress step as it arrives.
        var vysledek = await obnova.ObnovitAsync(cert, new Vypis());
        if (!vysledek.Uspech)
        {
            Console.WriteLine($"Obnova se nepodařila: {vysledek.Chyba}\n  {vysledek.CoSTim}");
            return 1;
        }
        // The new certificate belongs to this code and is disposed at the end of Main.
        using var novy = vysledek.Certifikat!;
        Console.WriteLine($"Nový certifikát: EIC {novy.Eic}, sériové číslo {novy.SerioveCislo}, " +
                          $"platný {novy.PlatnyOd:d. M. yyyy} – {novy.PlatnyDo:d. M. yyyy}");
        // Asks how many renewal requests for the current certificate are still unfinished.
        Console.WriteLine("Nedokončené žádosti: " + (await obnova.NedokonceneAsync(cert)).Count);
        return 0;
    }

    /// <summary>Postup obnovy vypsaný hned, v pořadí, jak přichází.</summary>
    private sealed class Vypis : IProgress<string>
    {
        /// <summary>
        /// Indents each progress line under the renewal heading.
        /// </summary>
        public void Report(string value) => Console.WriteLine("  " + value);
    }
}
