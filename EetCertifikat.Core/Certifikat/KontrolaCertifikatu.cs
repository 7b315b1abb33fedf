/*
 * Checks a loaded till certificate by itself and collects findings written for the taxpayer. Each
 * finding carries a severity, a heading, a message and, for warnings and errors, advice on what to
 * do. The check runs through four groups in turn: validity period, private key, certificate
 * authority chain and taxpayer identification. Only the identification group can use an outside
 * value, passed in by the caller. The result allows writing whenever no finding is an error, so
 * warnings alone do not block it.
 */
namespace EetCertifikat.Core.Certifikat;

/// <summary>Hlaška je pro poplatníka, bez kódů a názvů vnitřních hodnot.</summary>
public sealed record Nalez(Zavaznost Zavaznost, string Nazev, string Hlaska, string? CoSTim = null)
{
    /// <summary>
    /// An OK finding has no advice; the warning and error factories below require it.
    /// </summary>
    public static Nalez Ok(string nazev, string hlaska) =>
        new(Zavaznost.Ok, nazev, hlaska);
    public static Nalez Varovani(string nazev, string hlaska, string coSTim) =>
        new(Zavaznost.Varovani, nazev, hlaska, coSTim);
    public static Nalez Chyba(string nazev, string hlaska, string coSTim) =>
        new(Zavaznost.Chyba, nazev, hlaska, coSTim);
}

/// <summary>
/// Findings are appended in the order the checks run, so callers can show them in that order.
/// </summary>
public sealed class VysledekKontroly
{
    public List<Nalez> Nalezy { get; } = new();
    public bool JeChyba => Nalezy.Any(n => n.Zavaznost == Zavaznost.Chyba);
    public bool JeVarovani => Nalezy.Any(n => n.Zavaznost == Zavaznost.Varovani);
    /// <summary>
    /// Warnings do not block saving; only a finding of error severity does.
    /// </summary>
    public bool LzeZapsat => !JeChyba;
}

/// <summary>
/// Ověřuje certifikát samotný; databáze se tu neptá na nic.
/// </summary>
public static class KontrolaCertifikatu
{
    /// <summary>Tolik dnů před koncem certifikát začne varovat.</summary>
    public const int VarovatDnuPredKoncem = 30;

    /// <param name="eicVDatabazi">Identifikace poplatníka načtená z databáze.</param>
    public static VysledekKontroly Zkontrolovat(PokladniCertifikat cert, string? eicVDatabazi = null)
    {
        var vysledek = new VysledekKontroly();
        // The time is read once so that every period comparison below uses the same instant.
        var nyni = DateTime.Now;

        // The branches are exclusive, so the period group adds exactly one finding. With the
        // 30-day limit, 30 days left gives a warning and 31 days gives OK.
        if (cert.PlatnyDo < nyni)
            vysledek.Nalezy.Add(Nalez.Chyba("Platnost",
                $"Certifikát platil do {cert.PlatnyDo:d} a už je neplatný.",
                "Na portálu MOJE daně je potřeba vydat nový certifikát."));
        else if (cert.PlatnyOd > nyni)
            vysledek.Nalezy.Add(Nalez.Chyba("Platnost",
                $"Certifikát začne platit až {cert.PlatnyOd:d}.",
                "Nahrát ho půjde až od tohoto data."));
        else if (cert.DnuDoKoncePlatnosti <= VarovatDnuPredKoncem)
            vysledek.Nalezy.Add(Nalez.Varovani("Platnost",
                $"Certifikát platí jen do {cert.PlatnyDo:d}, zbývá {cert.DnuDoKoncePlatnosti} dnů.",
                "Nahrát ho můžete, ale brzy bude potřeba nový."));
        else
            vysledek.Nalezy.Add(Nalez.Ok("Platnost", $"Platný do {cert.PlatnyDo:d} (zbývá {cert.DnuDoKoncePlatnosti} dnů)."));

        // Signing is tried only after the key is known to match the certificate. This group also
        // adds exactly one finding.
        if (!cert.KlicOdpovidaCertifikatu())
            vysledek.Nalezy.Add(Nalez.Chyba("Soukromý klíč",
                "Soukromý klíč neodpovídá certifikátu.",
                "Soubor je nejspíš poškozený. Stáhněte certifikát z portálu znovu."));
        else if (!cert.KlicUmiPodepsat())
            vysledek.Nalezy.Add(Nalez.Chyba("Soukromý klíč",
                "Soukromým klíčem se nepodařilo nic podepsat.",
                "Zavolejte prosím podporu, tohle potřebuje pomoc technika."));
        else
            vysledek.Nalezy.Add(Nalez.Ok("Soukromý klíč", $"V pořádku, RSA {cert.VelikostKlice} bitů."));

        // An empty chain adds no finding at all, not a warning.
        if (cert.RetezCa.Count > 0)
            vysledek.Nalezy.Add(Nalez.Ok("Certifikační autorita", $"Soubor obsahuje i {cert.RetezCa.Count} certifikáty autority."));

        // Each case here is only a warning, so identification never blocks saving. The database
        // comparison runs only when a non-blank value was passed and the certificate value is
        // present and well formed. For example, "CZ 12345678" and "cz12345678" count as equal.
        if (string.IsNullOrWhiteSpace(cert.Eic))
            vysledek.Nalezy.Add(Nalez.Varovani("Poplatník", "V certifikátu se nepodařilo najít identifikaci poplatníka.",
                "Zkontrolujte prosím ručně, že certifikát patří správné firmě."));
        else if (!cert.EicMaPlatnyTvar)
            vysledek.Nalezy.Add(Nalez.Varovani("Poplatník",
                "Identifikace poplatníka „" + cert.Eic + "“ nemá očekávaný tvar.",
                "Lanrivan očekává „CZ“ a 8 až 10 číslic. Nahrát to půjde, ale odesílání tržeb nemusí fungovat."));
        else if (!string.IsNullOrWhiteSpace(eicVDatabazi)
                 && !string.Equals(Normalizovat(cert.Eic), Normalizovat(eicVDatabazi), StringComparison.OrdinalIgnoreCase))
            vysledek.Nalezy.Add(Nalez.Varovani("Poplatník",
                $"Tento provoz má nastaveno {eicVDatabazi}, ale certifikát patří subjektu {cert.Eic}. " +
                $"Uložením se nastavení přepíše na {cert.Eic}.",
                "Je to v pořádku jen tehdy, když provoz opravdu patří tomuhle poplatníkovi. " +
                "Jinak jste nejspíš vybral certifikát jiné firmy nebo jiný provoz."));
        else
            vysledek.Nalezy.Add(Nalez.Ok("Poplatník", "Certifikát patří subjektu " + cert.Eic + "."));

        return vysledek;
    }

    /// <summary>
    /// Replace already removes every space, so Trim only drops other whitespace at the ends, such
    /// as tabs or line breaks.
    /// </summary>
    private static string Normalizovat(string eic) => eic.Replace(" ", "").Trim();
}
