using EetCertifikat.Core.Databaze;
using Npgsql;

namespace EetCertifikat.Core.Nastaveni;

/// <summary>
/// Výsledek pokusu založit číselnou řadu. I neúspěch je <b>normální</b> stav –
/// právo zakládat řady nemusí mít každý a řada tak vznikne jen v Manažeru.
/// Stránka proto chybu ukáže jako hlášku, neshodí.
/// </summary>
public sealed record VysledekZalozeni(
    bool Uspech,
    PolozkaSeznamu? Rada = null,
    string? Chyba = null,
    string? CoSTim = null);

/// <summary>
/// Návrh číselné řady: klíč, název a zda jde o řadu fiskálních účtů.
/// </summary>
public sealed record NavrzenaRada(string Klic, string Nazev, bool Fiskalni)
{
    public PolozkaSeznamu Polozka => new(Klic, Nazev);
}

/// <summary>
/// Číselné řady, které číslují účty Septimu. Řada se zakládá oficiální funkcí
/// <c>admin_base.B_SEQUENCEInsert</c>, ne zápisem do tabulek.
/// </summary>
public sealed class CiselneRady
{
    private readonly LanrivanDb _db;

    /// <summary>
    /// Tabulka účtů. Za založenou se považuje jen řada, která není omezená
    /// (<c>LIMITTABLES</c> prázdné), nebo je povolená právě pro tuto tabulku.
    /// </summary>
    public const string TabulkaUctu = "SEPTIMAPP\\OTEVUCET";

    /// <summary>
    /// Oprávnění zakládat číselné řady. Ověřuje se přes
    /// <c>admin_base.V_CHECKPermB('BASE', &lt;klíč&gt;, -1)</c>.
    /// </summary>
    private const string PravoUpravy = "BASEPERM\\SEQUENCEEDT";

    /// <summary>
    /// Rozsah nové řady: od 1 do 999999, šest míst.
    /// </summary>
    internal const int PrvniCislo = 1;
    internal const int PosledniCislo = 999999;
    internal const int PocetMist = 6;

    /// <summary>
    /// Hinty, které <c>B_SEQUENCEInsert</c> vrací při obsazeném názvu nebo klíči –
    /// rozlišuji je podle hintu, ne podle textu zprávy.
    /// </summary>
    private const string NazevObsazen = "2009303";
    private const string KlicObsazen = "2009326";

    public CiselneRady(LanrivanDb db) => _db = db;

    /// <summary>
    /// Klíč a název jedné řady pro daný typ:
    /// <c>FISSEQ</c> = fiskální, <c>NEFISSEQ</c> = nefiskální.
    /// </summary>
    public static (string Klic, string Nazev) Navrh(bool fiskalni) => fiskalni
        ? ("FISSEQ", "EET 2.0 – fiskalizované účty")
        : ("NEFISSEQ", "EET 2.0 – nefiskalizované účty");

    /// <summary>
    /// Klíč i název, které ještě nejsou obsazené žádnou z předaných řad.
    /// Kontroluje se obojí, aby nevznikly dvě řady se stejným názvem.
    /// </summary>
    public static NavrzenaRada? Navrhnout(bool fiskalni,
        IEnumerable<PolozkaSeznamu> obsazene)
    {
        // Both sets ignore case, so "fisseq" and "FISSEQ" count as one key.
        var klice = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nazvy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var polozka in obsazene)
        {
            klice.Add(polozka.Klic);
            // Blank names are skipped and names are trimmed, so padded names still collide with
            // the proposal.
            if (!string.IsNullOrWhiteSpace(polozka.Nazev)) nazvy.Add(polozka.Nazev.Trim());
        }

        var (zakladniKlic, zakladniNazev) = Navrh(fiskalni);
        foreach (var pripona in Pripony())
        {
            var klic = zakladniKlic + pripona;
            // The base name is used bare only for the empty suffix; otherwise a space separates
            // it, e.g. "EET 2.0 – fiskalizované účty 2".
            var nazev = pripona.Length == 0 ? zakladniNazev : $"{zakladniNazev} {pripona}";
            if (!klice.Contains(klic) && !nazvy.Contains(nazev))
                return new NavrzenaRada(klic, nazev, fiskalni);
        }
        // Null means all 29 candidates are taken; the caller has to offer the existing sequences
        // instead.
        return null;
    }

    /// <summary>
    /// Smí se nabídnout tlačítko <b>Založit</b>? Když se oprávnění nedá ověřit,
    /// tlačítko se nechává.
    /// </summary>
    public async Task<bool> SmiZakladatAsync(CancellationToken ct = default)
    {
        try
        {
            await using var cmd = new NpgsqlCommand(
                "select admin_base.V_CHECKPermB('BASE', @pravo, -1)", _db.Spojeni);
            cmd.Parameters.AddWithValue("pravo", PravoUpravy);
            // Anything other than a boolean true, including null, counts as no right.
            return await cmd.ExecuteScalarAsync(ct) is true;
        }
        catch (PostgresException e)
        {
            _db.Zapisnik.Varovani("číselné řady",
                $"oprávnění {PravoUpravy} nejde ověřit: {e.MessageText}; tlačítko nechávám");
            return true;
        }
    }

    /// <summary>
    /// Pokus založit řadu podle zvoleného typu.
    /// </summary>
    public Task<VysledekZalozeni> ZalozitAsync(bool fiskalni, CancellationToken ct = default)
    {
        var (klic, nazev) = Navrh(fiskalni);
        return ZalozitAsync(new NavrzenaRada(klic, nazev, fiskalni), ct);
    }

    /// <summary>
    /// The first pass keeps the caller's key and name unchanged; later passes drop them and build
    /// from the base proposal of the type, so a custom key is tried only once.
    /// </summary>
    public async Task<VysledekZalozeni> ZalozitAsync(NavrzenaRada navrh, CancellationToken ct = default)
    {
        var (zakladniKlic, zakladniNazev) = Navrh(navrh.Fiskalni);

        // At most 29 attempts: no suffix, digits 2 to 9, then 20 random triples. If all are taken,
        // the method falls through to the failure result below.
        foreach (var pripona in Pripony())
        {
            var bezPripony = pripona.Length == 0;
            var klic = bezPripony ? navrh.Klic : zakladniKlic + pripona;
            var nazev = bezPripony ? navrh.Nazev : zakladniNazev + " " + pripona;

            try
            {
                await ZapsatAsync(klic, nazev, ct);
            }
            catch (PostgresException e) when (e.Hint is NazevObsazen or KlicObsazen)
            {
                // Název nebo klíč už je obsazený – zkusí se další přípona.
                _db.Zapisnik.Info("číselné řady", $"{klic} je obsazeno ({e.Hint}), zkouším další");
                continue;
            }
            catch (PostgresException e)
            {
                _db.Zapisnik.Chyba("číselné řady", $"{klic}: {e.MessageText} ({e.Hint})", e);
                return new VysledekZalozeni(false,
                    Chyba: "Číselnou řadu se nepodařilo založit: " + e.MessageText,
                    CoSTim: "Zkuste se přihlásit účtem, který smí upravovat číselné řady, nebo řadu založte v Manažeru a vraťte se sem.");
            }

            // Success is confirmed by reading the sequence back through the same filter used
            // elsewhere, so a sequence limited to other tables counts as not found.
            var polozka = await NajitAsync(klic, ct);
            if (polozka is null)
            {
                _db.Zapisnik.Chyba("číselné řady", $"{klic}: zápis prošel, ale řada se zpátky nenačetla", null);
                return new VysledekZalozeni(false,
                    Chyba: "Číselná řada se založila, ale nejde ji přečíst zpátky.",
                    CoSTim: "Nastavení raději nedokončujte a zavolejte podporu – účty by se mohly začít číslovat jinak, než čekáte.");
            }

            _db.Zapisnik.Info("číselné řady", $"založena {polozka.Klic} ({polozka.Nazev})");
            return new VysledekZalozeni(true, polozka);
        }

        return new VysledekZalozeni(false,
            Chyba: "Nepodařilo se najít volný klíč pro novou číselnou řadu.",
            CoSTim: "Vyberte prosím některou z existujících řad, nebo zavolejte podporu.");
    }

    /// <summary>
    /// Přípony pro klíč a název: nejdřív žádná, pak 2–9 a nakonec 20 náhodných
    /// trojic znaků.
    /// </summary>
    private static IEnumerable<string> Pripony()
    {
        yield return "";
        // Digits start at 2, so the second sequence reads as "FISSEQ2" next to the unsuffixed
        // first one.
        for (var i = 2; i <= 9; i++) yield return i.ToString();
        // Random triples come from 32 characters, giving 32768 combinations; a repeat only costs
        // one more attempt.
        for (var i = 0; i < 20; i++)
            yield return new string(Enumerable.Range(0, 3)
                .Select(_ => Abeceda[Random.Shared.Next(Abeceda.Length)])
                .ToArray());
    }

    /// <summary>
    /// Znaky pro náhodné přípony.
    /// </summary>
    private const string Abeceda = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Založení řady oficiální funkcí <c>admin_base.B_SEQUENCEInsert</c>.
    /// </summary>
    private async Task ZapsatAsync(string klic, string nazev, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand("""
            select ID from admin_base.B_SEQUENCEInsert(
                a_NAME        => @nazev,
                a_DESCRIPTION => @popis,
                a_PREFIXSTR   => null,
                a_SUFFIXSTR   => null,
                a_FIRSTNR     => @prvni,
                a_MAXNR       => @posledni,
                a_DIGITS      => @mist,
                a_ANNOTATION  => null,
                a_KEY         => @klic,
                a_AUTOROTATE  => false)
            """, _db.Spojeni);
        cmd.Parameters.AddWithValue("nazev", nazev);
        cmd.Parameters.AddWithValue("popis", "Založeno průvodcem nastavení EET 2.0.");
        cmd.Parameters.AddWithValue("prvni", PrvniCislo);
        cmd.Parameters.AddWithValue("posledni", PosledniCislo);
        cmd.Parameters.AddWithValue("mist", PocetMist);
        cmd.Parameters.AddWithValue("klic", klic);
        // The returned ID is ignored; NajitAsync finds the sequence by key afterwards.
        await cmd.ExecuteScalarAsync(ct); // vrací ID nového záznamu – k ničemu, řada se hledá podle klíče
    }

    /// <summary>
    /// Načte řadu podle klíče, ale jen pokud je volně povolená (prázdný
    /// <c>LIMITTABLES</c>) nebo povolená přímo pro tabulku účtů.
    /// </summary>
    private async Task<PolozkaSeznamu?> NajitAsync(string klic, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand("""
            select KEY, NAME from admin_base.B_SEQUENCE_V
            where KEY = @klic
              and (_LIMITTABLES is null or @tabulka = any(_LIMITTABLES))
            """, _db.Spojeni);
        cmd.Parameters.AddWithValue("klic", klic);
        cmd.Parameters.AddWithValue("tabulka", TabulkaUctu);
        await using var ctecka = await cmd.ExecuteReaderAsync(ct);
        if (!await ctecka.ReadAsync(ct)) return null;
        // A null name is read as an empty string, so callers always receive a non-null name.
        return new PolozkaSeznamu(ctecka.GetString(0), ctecka.IsDBNull(1) ? "" : ctecka.GetString(1));
    }
}

/// <summary>
/// Číselná hodnota výčtu s popisem.
/// </summary>
public sealed record VyctovaHodnota(int Hodnota, string Popis);

/// <summary>
/// Jedna nabízená možnost volby: hodnota a její popis.
/// </summary>
public sealed record Moznost(string Hodnota, string Popis);

/// <summary>
/// Závislost volby na jiné (rodičovské) volbě: platí jen při některé z daných hodnot.
/// </summary>
public sealed record Zavislost(string Klic2Rodice, IReadOnlyList<string> PriHodnotach, string Vysvetleni)
{
    public bool Splnena(string? hodnotaRodice) =>
        hodnotaRodice is not null && PriHodnotach.Contains(hodnotaRodice.Trim());
}
