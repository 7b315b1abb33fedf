/*
 * Runs local checks on a cash-register certificate and its settings before they are saved, and
 * returns every check as a finding. Overit first checks that the certificate and service address
 * belong to the same environment, then checks the address format and then the unit ID. Only when
 * the unit ID is valid does it build, sign and re-verify a test message through ZkusebniOdeslani
 * and PodpisWsSecurity. Nothing goes over the network. Vysledek.LzeZapsat is false as soon as any
 * finding is an error, and every finding is also written to the optional log.
 */
using EetCertifikat.Core.Certifikat;
using EetCertifikat.Core.Zpravy;

namespace EetCertifikat.Core.Eet;

/// <summary>
/// Místní kontroly před <strong>Ověřit nastavení</strong>.
/// Nic do EET neposílá — ani ověřovací dotaz (viz <see cref="VysledekZkousky"/>).
/// </summary>
public static class MistniOvereni
{
    /// <summary>
    /// Projde prostředí, adresu služby, identifikaci jednotky a zkušební podepsanou zprávu.
    /// <paramref name="eicPoverujiciho"/> se předává jen při evidenci za pověřujícího poplatníka.
    /// </summary>
    public static Vysledek Overit(
        PokladniCertifikat cert,
        string? idJednotky,
        string? adresa,
        string? eicPoverujiciho = null,
        bool povereniVicePopl = false,
        Zapisnik? zapisnik = null)
    {
        // Findings keep the order the checks run in. Prostredi and Adresa always both run, so an
        // empty address can produce two errors.
        var nalezy = new List<Nalez>();
        nalezy.Add(Prostredi(cert, adresa));
        nalezy.Add(Adresa(adresa));

        // cislo is only meaningful when this finding is not an error.
        var jednotka = Jednotka(idJednotky, out var cislo);
        nalezy.Add(jednotka);

        // Zpráva se skládá až z platného čísla jednotky.
        if (jednotka.Zavaznost != Zavaznost.Chyba)
            nalezy.AddRange(Zprava(cert, cislo, eicPoverujiciho, povereniVicePopl, zapisnik));

        // AddRange has already run the lazy Zprava iterator to its end, so this log also includes
        // the message and signature findings.
        foreach (var n in nalezy)
            zapisnik?.Info("ověření", $"{n.Zavaznost}: {n.Nazev} — {n.Hlaska}");

        return new Vysledek(nalezy);
    }

    /// <summary>
    /// Reports an error whenever the certificate kind and the address kind differ. A null or empty
    /// address counts as production, so a test certificate with no address also fails here.
    /// </summary>
    private static Nalez Prostredi(PokladniCertifikat cert, string? adresa)
    {
        var neprodukcniCert = cert.Neprodukcni;
        var neprodukcniAdresa = JePlayground(adresa);

        if (neprodukcniCert && !neprodukcniAdresa)
            return Nalez.Chyba("Prostředí",
                "Tohle je zkušební certifikát z playgroundu, ale adresa služby míří na ostré prostředí.",
                "Pro ostrý provoz je potřeba certifikát z portálu MOJE daně.");

        if (!neprodukcniCert && neprodukcniAdresa)
            return Nalez.Chyba("Prostředí",
                "Certifikát je ostrý, ale adresa služby míří na zkušební prostředí (playground).",
                "Playground ostré certifikáty nepřijímá. Nastavte prosím ostrou adresu.");

        return neprodukcniCert
            ? Nalez.Ok("Prostředí", "Zkušební certifikát a zkušební adresa k sobě patří.")
            : Nalez.Ok("Prostředí", "Ostrý certifikát a ostrá adresa k sobě patří.");
    }

    private static Nalez Adresa(string? adresa)
    {
        if (string.IsNullOrWhiteSpace(adresa))
            return Nalez.Chyba("Adresa služby", "Adresa služby není nastavená.",
                "Bez ní plugin tržbu neodešle (chyba 97001).");

        if (!Uri.TryCreate(adresa.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return Nalez.Chyba("Adresa služby", $"Adresa „{adresa}“ není platná adresa https.",
                "Finanční správa přijímá jen https.");

        return Nalez.Ok("Adresa služby", $"Nastaveno {uri}.");
    }

    private static Nalez Jednotka(string? idJednotky, out int cislo)
    {
        // The out parameter must be set before the early return for an empty ID.
        cislo = 0;
        if (string.IsNullOrWhiteSpace(idJednotky))
            return Nalez.Chyba("Evidenční jednotka", "ID evidenční jednotky není vyplněné.",
                $"Číslo přidělil portál MOJE daně při jejím založení.");

        // For example, "0", "-5" and "1000000000" parse but fall outside the range, and
        // "3000000000" overflows int so TryParse fails. Each of these gives an error.
        if (!int.TryParse(idJednotky.Trim(), out cislo) || cislo is < 1 or > 999_999_999)
            return Nalez.Chyba("Evidenční jednotka",
                $"ID evidenční jednotky „{idJednotky}“ není platné číslo.",
                "Lanrivan i finanční správa čekají číslo od 1 do 999999999.");

        return Nalez.Ok("Evidenční jednotka", $"ID {cislo}.");
    }

    /// <summary>
    /// Runs as a lazy iterator. Each failing step yields one error and stops, so later steps never
    /// run, and full success yields two Ok findings.
    /// </summary>
    private static IEnumerable<Nalez> Zprava(
        PokladniCertifikat cert, int idJednotky, string? eicPoverujiciho, bool povereniVicePopl, Zapisnik? zapisnik)
    {
        var udaje = ZkusebniOdeslani.Udaje(cert.Eic, idJednotky, eicPoverujiciho, povereniVicePopl);
        var nedostatek = udaje.CoChybi();
        if (nedostatek is not null)
        {
            yield return Nalez.Chyba("Datová zpráva", nedostatek, "Opravte prosím nastavení a zkuste to znovu.");
            yield break;
        }

        // C# forbids yield return inside a try block that has a catch, so the failure is stored in
        // these variables and reported after the try.
        string? obalka = null;
        string? podpisChyba = null;
        try
        {
            obalka = PodpisWsSecurity.Sestavit(udaje, cert);
        }
        catch (Exception e)
        {
            zapisnik?.Chyba("ověření", "Zprávu se nepodařilo podepsat", e);
            podpisChyba = e.Message;
        }

        if (obalka is null)
        {
            yield return Nalez.Chyba("Podpis zprávy", $"Zkušební zprávu se nepodařilo podepsat: {podpisChyba}",
                "Vypadá to na potíž s klíčem certifikátu. Zavolejte prosím podporu.");
            yield break;
        }

        yield return Nalez.Ok("Datová zpráva", $"Zpráva se složila a podepsala ({obalka.Length} znaků).");

        // Overit parses the serialized envelope again and checks it against the public key of the
        // embedded token. A private key that does not match the certificate fails here even though
        // signing succeeded.
        if (!PodpisWsSecurity.Overit(obalka))
        {
            // The whole envelope goes to the log only at debug level.
            zapisnik?.Ladeni("ověření", $"neplatná obálka: {obalka}");
            yield return Nalez.Chyba("Podpis zprávy", "Podpis zprávy neplatí.",
                "Soukromý klíč nepatří k certifikátu, nebo je soubor poškozený. " +
                "Stáhněte prosím certifikát z portálu znovu.");
            yield break;
        }

        yield return Nalez.Ok("Podpis zprávy", "Podpis sedí s certifikátem, kterým je zpráva podepsaná.");
    }

    /// <summary>Míří adresa na zkušební prostředí (playground)?</summary>
    public static bool JePlayground(string? adresa)
        => adresa is not null && adresa.Contains("pg.trzbyeet.gov.cz", StringComparison.OrdinalIgnoreCase);

    /// <param name="Nalezy">Jednotlivé nálezy ověření.</param>
    public sealed record Vysledek(IReadOnlyList<Nalez> Nalezy)
    {
        /// <summary>Některý nález je chyba.</summary>
        public bool JeChyba => Nalezy.Any(n => n.Zavaznost == Zavaznost.Chyba);

        /// <summary>Některý nález je varování.</summary>
        public bool JeVarovani => Nalezy.Any(n => n.Zavaznost == Zavaznost.Varovani);

        /// <summary>Hlídá jen hrubé rozpory, ne jestli tržby skutečně projdou.</summary>
        public bool LzeZapsat => !JeChyba;
    }
}
