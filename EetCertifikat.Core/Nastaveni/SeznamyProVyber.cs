/*
 * Loads pick-lists of key/name pairs from the PostgreSQL database for a selection dialog, and
 * converts stored semicolon-separated key values to and from lists. NacistAsync looks up the fixed
 * SQL source for a ZdrojSeznamu. If the source names a right, it first checks it through
 * MaPravoAsync. It then runs the query on the LanrivanDb connection and wraps the rows, the
 * permission flag and any server error message into a VysledekSeznamu. Rozlozit, Slozit and
 * NeznameKlice work on the stored value: they split it, rebuild it, and report keys missing from a
 * loaded list.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EetCertifikat.Core.Databaze;
using Npgsql;

namespace EetCertifikat.Core.Nastaveni;

/// <summary>Jedna položka seznamu k výběru.</summary>
public sealed record PolozkaSeznamu(string Klic, string Nazev)
{
    /// <summary>
    /// Falls back to the bare key when the name is blank; for example Nazev "Hotovost" and Klic
    /// "H1" give "Hotovost (H1)".
    /// </summary>
    public string Popis => string.IsNullOrWhiteSpace(Nazev) ? Klic : $"{Nazev} ({Klic})";
}

/// <summary>
/// Výsledek načtení seznamu: položky, oprávnění a případná chyba dotazu.
/// </summary>
public sealed record VysledekSeznamu(
    IReadOnlyList<PolozkaSeznamu> Polozky,
    bool MaOpravneni,
    string? Chyba = null)
{
    public bool Pouzitelny => MaOpravneni && Chyba is null;

    /// <summary>
    /// A missing permission yields the fixed text regardless of Chyba; with permission it yields
    /// Chyba, which is null after a successful load.
    /// </summary>
    public string? ProcNejde => MaOpravneni
        ? Chyba
        : "Na tento seznam nemáte v Septimu oprávnění, proto je prázdný. "
          + "Buď se přihlaste účtem, který ho má, nebo hodnotu nechte být.";
}

/// <summary>
/// Co jde z databáze rovnou vybrat, místo aby se to vypisovalo ručně.
/// </summary>
public sealed class SeznamyProVyber
{
    private readonly LanrivanDb _db;

    public SeznamyProVyber(LanrivanDb db) => _db = db;

    /// <summary>
    /// Aplikace and Pravo are null for a source without a permission check; Parametry holds named
    /// string values bound into Sql.
    /// </summary>
    private sealed record Zdroj(
        string Sql,
        string? Aplikace,
        string? Pravo,
        IReadOnlyDictionary<string, string>? Parametry = null);

    /// <summary>
    /// Every query must return the key in column 0 and the name in column 1 as text, because the
    /// reader reads them by position; CiselneRady has no right, so it is never permission-checked.
    /// </summary>
    private static readonly Dictionary<ZdrojSeznamu, Zdroj> Zdroje = new()
    {
        [ZdrojSeznamu.TrasyPenez] = new(
            """
            select KLIC, NAZEV from admin_lanrivan.TRASAPENEZ_V
            where coalesce(AKTIVNI, true) order by NAZEV
            """,
            "SEPTIMAPP", "PENIZE\\TRASAPENEZVIEW"),

        [ZdrojSeznamu.Receptury] = new(
            """
            select KLIC, NAZEV from admin_lanrivan.RECEPT_V
            where coalesce(AKTIVNI, true) order by NAZEV
            """,
            "SEPTIMAPP", "RECEPT\\RECEPTVIEW"),

        [ZdrojSeznamu.SkupinyZakazniku] = new(
            """
            select KLIC, NAZEV from admin_lanrivan.SKUPINA_V
            where ZAKAZNIK order by NAZEV
            """,
            "SEPTIMAPP", "ZAKLPARSYS\\SKUPINAVIEW"),

        // Číselné řady platné pro tabulku otevřených účtů; prázdné _LIMITTABLES = pro všechny tabulky.
        [ZdrojSeznamu.CiselneRady] = new(
            """
            select KEY as KLIC, NAME as NAZEV from admin_base.B_SEQUENCE_V
            where nullif(KEY, '') is not null
              and (_LIMITTABLES is null or @tabulka = any(_LIMITTABLES))
            order by NAME
            """,
            null, null,
            new Dictionary<string, string> { ["tabulka"] = CiselneRady.TabulkaUctu }),
    };

    /// <summary>
    /// Načte seznam. Od chyby dotazu se nepadá – SQL je ruční, může se rozejít se skutečnou
    /// databází, a dialog se pak nemá zablokovat. Chyba se vrací v odpovědi.
    /// </summary>
    public async Task<VysledekSeznamu> NacistAsync(ZdrojSeznamu zdroj, CancellationToken ct = default)
    {
        // An unset or unmapped source gives an empty list with MaOpravneni true, so ProcNejde
        // stays null and no permission text is shown.
        if (zdroj == ZdrojSeznamu.Zadny || !Zdroje.TryGetValue(zdroj, out var z))
            return new VysledekSeznamu(Array.Empty<PolozkaSeznamu>(), MaOpravneni: true);

        try
        {
            // Seznam je vidět jen s oprávněním aplikace.
            var maPravo = z.Pravo is null
                          || await MaPravoAsync(z.Aplikace!, z.Pravo, ct);
            if (!maPravo)
            {
                _db.Zapisnik.Varovani("seznamy", $"{zdroj}: chybí oprávnění {z.Pravo}, seznam zůstane prázdný.");
                // MaOpravneni false makes ProcNejde return the permission explanation instead of
                // an error.
                return new VysledekSeznamu(Array.Empty<PolozkaSeznamu>(), MaOpravneni: false);
            }

            var polozky = new List<PolozkaSeznamu>();
            await using var cmd = new NpgsqlCommand(z.Sql, _db.Spojeni);
            // A source without Parametry binds nothing.
            foreach (var (jmeno, hodnota) in z.Parametry ?? new Dictionary<string, string>())
                cmd.Parameters.AddWithValue(jmeno, hodnota);
            await using var ctecka = await cmd.ExecuteReaderAsync(ct);
            while (await ctecka.ReadAsync(ct))
            {
                // Rows with a NULL or empty key are skipped; a NULL name becomes "", so Popis then
                // shows only the key.
                var klic = ctecka.IsDBNull(0) ? "" : ctecka.GetString(0);
                if (klic.Length == 0)
                    continue;
                polozky.Add(new PolozkaSeznamu(
                    klic,
                    ctecka.IsDBNull(1) ? "" : ctecka.GetString(1)));
            }
            _db.Zapisnik.Info("seznamy", $"{zdroj}: {polozky.Count} položek");
            return new VysledekSeznamu(polozky, MaOpravneni: true);
        }
        catch (PostgresException e)
        {
            // Kód a zpráva jdou do protokolu, do dialogu jen zpráva.
            _db.Zapisnik.Varovani("seznamy", $"{zdroj}: {e.MessageText} ({e.SqlState})");
            // Only PostgresException is turned into a result; cancellation and other exceptions
            // propagate. Chyba is set while MaOpravneni stays true, so Pouzitelny is false and
            // ProcNejde shows this message.
            return new VysledekSeznamu(Array.Empty<PolozkaSeznamu>(), MaOpravneni: true,
                $"Seznam se nepodařilo načíst: {e.MessageText}");
        }
    }

    internal async Task<bool> MaPravoAsync(string aplikace, string pravo, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(
            "select admin_lanrivan.V_CHECKPerm(@app, @pravo, -1)", _db.Spojeni);
        cmd.Parameters.AddWithValue("app", aplikace);
        cmd.Parameters.AddWithValue("pravo", pravo);
        // Only a boolean true scalar counts as the right; null, DBNull or any other value means no
        // permission.
        return await cmd.ExecuteScalarAsync(ct) is true;
    }

    /// <summary>
    /// Více kódů se v hodnotě odděluje středníkem.
    /// </summary>
    public static IReadOnlyList<string> Rozlozit(string? hodnota) =>
        string.IsNullOrWhiteSpace(hodnota)
            ? Array.Empty<string>()
            : hodnota.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Sestaví hodnotu zpátky z neprázdných kódů oddělených středníkem.
    /// </summary>
    public static string? Slozit(IEnumerable<string> klice)
    {
        var cisty = klice.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim());
        // Blank entries are dropped and the rest trimmed, so [" A ", "", "B"] gives "A;B"; an
        // empty input gives "" rather than null.
        return string.Join(';', cisty);
    }

    public static IReadOnlyList<string> NeznameKlice(string? hodnota, IReadOnlyList<PolozkaSeznamu> seznam)
    {
        // Keys are compared case-insensitively and Rozlozit trims parts, so "a; x ;;B" against
        // keys {A, B} returns ["x"].
        var zname = seznam.Select(p => p.Klic).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return [.. Rozlozit(hodnota).Where(k => !zname.Contains(k))];
    }
}
