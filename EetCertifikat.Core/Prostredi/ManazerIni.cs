namespace EetCertifikat.Core.Prostredi;

/// <summary>Jedna sekce <c>[Jméno]</c> případně <c>[Jméno.Koncovka]</c> z ASW INI souboru.</summary>
public sealed class IniSekce
{
    public required string Nazev { get; init; }
    public List<IniPolozka> Polozky { get; } = [];

    /// <summary>Zda sekce obsahuje klíč — bez ohledu na velká a malá písmena.</summary>
    public bool Obsahuje(string klic) =>
        Polozky.Any(p => string.Equals(p.Klic, klic, StringComparison.OrdinalIgnoreCase));

    /// <summary>Hodnota klíče, pokud je v sekci — bez ohledu na velká a malá písmena.</summary>
    public string? Hodnota(string klic) =>
        Polozky.FirstOrDefault(p => string.Equals(p.Klic, klic, StringComparison.OrdinalIgnoreCase))?.Hodnota;
}

public sealed record IniPolozka(string Klic, string Hodnota);

/// <summary>
/// Čte instalační soubor ASW Manažéra (<c>Manazer.ini</c>) a z něj provozy a jejich databáze.
/// </summary>
/// <remarks>
/// <para><b>Provoz</b> je sekce s klíčem <c>Title</c> (kromě sekce <c>DEFAULT</c>). Co k němu patří:</para>
/// <list type="bullet">
///   <item>klíč <c>DB=…</c> (jednořadový tvar), nebo sekce <c>[Prov.DB]</c>, jejíž položky se spojí
///     středníkem do connection stringu.</item>
///   <item><c>[Prov.INIT.&lt;AppName&gt;]</c>, jinak <c>[INIT.&lt;AppName&gt;]</c> — klíč <c>Klient</c>
///     s klíčem klienta aplikace.</item>
/// </list>
/// </remarks>
public static class ManazerIni
{
    public static IReadOnlyList<Provoz> NacistProvozy(string cestaKIni)
    {
        var ini = IniSoubor.Nacist(cestaKIni);
        var vysledek = new List<Provoz>();

        foreach (var sekce in ini.Sekce)
        {
            // The DEFAULT section is skipped even when it has a Title, since it is not an
            // operation.
            if (!sekce.Obsahuje("Title") || string.Equals(sekce.Nazev, "DEFAULT", StringComparison.OrdinalIgnoreCase))
                continue;

            var appName = sekce.Hodnota("AppName") ?? "";
            // Prázdný titulek nahradí AppName.
            var title = sekce.Hodnota("Title") ?? "";
            vysledek.Add(new Provoz
            {
                Sekce = sekce.Nazev,
                Nazev = string.IsNullOrWhiteSpace(title) ? appName : title,
                AppName = appName,
                Jazyk = sekce.Hodnota("Language") ?? "",
                Barva = sekce.Hodnota("Color") ?? "",
                ConnectionString = ZjistitConnString(ini, sekce),
                KlientAppKlic = ZjistitKlienta(ini, sekce.Nazev, appName),
            });
        }
        return vysledek;
    }

    private static string ZjistitConnString(IniSoubor ini, IniSekce sekce)
    {
        // Jednořadový tvar `DB=Ovladač;Server=…;…`, jinak sekce `[Prov.DB]`.
        var jednoradovy = sekce.Hodnota("DB");
        // A non-blank DB key wins over a [Prov.DB] section, even if that section also exists.
        if (!string.IsNullOrWhiteSpace(jednoradovy)) return jednoradovy;

        var dbSekce = ini.Najit(sekce.Nazev + ".DB");
        if (dbSekce == null) return "";

        // Items without a key keep their bare value, so {Driver=X, "", Server=Y} becomes
        // "Driver=X;;Server=Y"; the order in the file is kept.
        return string.Join(';', dbSekce.Polozky.Select(p =>
            string.IsNullOrEmpty(p.Klic) ? p.Hodnota : p.Klic + "=" + p.Hodnota));
    }

    private static string ZjistitKlienta(IniSoubor ini, string sekce, string appName)
    {
        if (string.IsNullOrEmpty(appName)) return "";
        // An operation-specific INIT section wins over the shared [INIT.AppName]; without AppName
        // no client key is looked up.
        var initSekce = ini.Najit(sekce + ".INIT." + appName) ?? ini.Najit("INIT." + appName);
        return initSekce?.Hodnota("Klient") ?? "";
    }
}
