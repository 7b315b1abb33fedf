using Npgsql;

namespace EetCertifikat.Core.Databaze;

/// <summary>Jedna databáze v topologii replikace Septima.</summary>
/// <param name="Typ">Typ svazku: CD, RD, nebo jiný.</param>
/// <param name="Nazev">Jméno databáze na serveru.</param>
/// <param name="Aktivni">Je svazek právě zapojen do replikace.</param>
public sealed record DatabazeVTopologii(string Typ, string Nazev, bool Aktivni);

/// <summary>Zjišťuje topologii replikace připojené databáze.</summary>
public sealed class Replikace
{
    private readonly LanrivanDb _db;

    public Replikace(LanrivanDb db)
    {
        _db = db;
    }

    /// <summary>
    /// Přečte databáze typu CD a RD z <c>admin_config.C_DATABASE_Replication_V</c>
    /// a určí, ke které z nich jsme připojeni.
    /// </summary>
    public async Task<Topologie> ZjistitAsync(CancellationToken ct = default)
    {
        // Rows are CD or RD only, ordered by type then name, so a log or list built from them is
        // stable between runs.
        var databaze = new List<DatabazeVTopologii>();

        try
        {
            await using var cmd = new NpgsqlCommand(
                "select DBTYPE, DBNAME, ACTIVE\r\n"
                  + "from admin_config.C_DATABASE_Replication_V\r\n"
                  + "where DBTYPE in ('CD', 'RD')\r\n"
                  + "order by DBTYPE, DBNAME",
                _db.Spojeni);
            await using var ctecka = await cmd.ExecuteReaderAsync(ct);
            // A NULL ACTIVE is read as active, so a volume with no flag still counts as a
            // replication participant; a NULL name becomes empty and can never match the connected
            // database.
            while (await ctecka.ReadAsync(ct))
                databaze.Add(new DatabazeVTopologii(
                    Typ: ctecka.GetString(0),
                    Nazev: ctecka.IsDBNull(1) ? "" : ctecka.GetString(1),
                    Aktivni: ctecka.IsDBNull(2) || ctecka.GetBoolean(2)));
        }
        catch (PostgresException ex)
        {
            // Bez view topologii nezjistíme; pokračuje se bez detekce replikace.
            _db.Zapisnik.Varovani("topologie",
                $"C_DATABASE_Replication_V se nepodařilo přečíst: {ex.MessageText}");
            // The empty topology has no participants, so Namitka returns null and the wizard is
            // not blocked when the view cannot be read.
            return Topologie.Nezjisteno;
        }

        var nase = _db.Spojeni.Database;
        // Database names are compared case-insensitively; if none matches, NaseRole stays null and
        // only the count of remote volumes can raise an objection.
        var naseRole = databaze.FirstOrDefault(d =>
            string.Equals(d.Nazev, nase, StringComparison.OrdinalIgnoreCase))?.Typ;

        var t = new Topologie(databaze, naseRole);
        _db.Zapisnik.Info("topologie", t.Popis);
        return t;
    }
}

/// <summary>Topologie replikace připojené databáze.</summary>
/// <param name="Databaze">Všechny databáze replikace (CD i RD).</param>
/// <param name="NaseRole">
/// Typ svazku, ke kterému jsme připojeni; <c>null</c>, pokud připojená
/// databáze mezi databázemi replikace není.
/// </param>
public sealed record Topologie(IReadOnlyList<DatabazeVTopologii> Databaze, string? NaseRole)
{
    private static bool Je(string? a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Czech plural forms: 2 to 4 take the short form, everything else, including 0, 1 and 5 or
    /// more, takes the genitive plural, e.g. 3 gives "3 vzdálené databáze", 5 gives "5 vzdálených
    /// databází".
    /// </summary>
    private static string Vzdalenych(int n) => n switch
    {
        2 or 3 or 4 => $"{n} vzdálené databáze",
        _ => $"{n} vzdálených databází",
    };

    /// <summary>
    /// Same plural rule with a separate singular: 1 gives "1 databáze", 4 gives "4 databáze", 7
    /// gives "7 databází".
    /// </summary>
    private static string Databazi(int n) => n switch
    {
        1 => "1 databáze",
        2 or 3 or 4 => $"{n} databáze",
        _ => $"{n} databází",
    };

    /// <summary>Aktivní svazky (CD, RD) — účastníci replikace.</summary>
    public IReadOnlyList<DatabazeVTopologii> Ucastnici =>
        [.. Databaze.Where(d => d.Aktivni && (Je(d.Typ, "CD") || Je(d.Typ, "RD")))];

    /// <summary>Provoz běží s replikacemi (existuje alespoň jedna aktivní CD/RD).</summary>
    public bool Replikovano => Ucastnici.Count > 0;

    /// <summary>Počet konsolidovaných svazků (CD).</summary>
    public int PocetKonsolidovanych => Ucastnici.Count(d => Je(d.Typ, "CD"));

    /// <summary>Počet vzdálených svazků (RD).</summary>
    public int PocetVzdalenych => Ucastnici.Count(d => Je(d.Typ, "RD"));

    /// <summary>
    /// Důvod, proč v tomhle provozu průvodce nesmí běžet — <c>null</c>,
    /// je-li bezpečné.
    /// </summary>
    /// <remarks>
    /// Dvě situace jsou špatně:
    ///  - jsme připojeni k <b>RD</b>: konfigurace se ukládá na <b>CD</b>
    ///    a replikace ji na RD přenese;
    ///  - vzdálených databází je v provozu více, takže není jednoznačné,
    ///    které databázi patří číselné řady.
    /// </remarks>
    public VysledekOpravneni? Namitka
    {
        get
        {
            // Without an active CD or RD the connected role does not matter, so even an inactive
            // RD match is allowed.
            if (!Replikovano)
                return null;

            // The RD check comes before the count check, so a connection to RD always gets the RD
            // reason even when several RDs exist.
            if (Je(NaseRole ?? "", "RD"))
                return new VysledekOpravneni(false,
                    "Jste připojení ke vzdálené databázi (RD).",
                    "Nastavení EET se ukládá na konsolidované databázi (CD) a na vzdálenou ho "
                    + "přenese replikace. Spusťte prosím průvodce proti konsolidované databázi.");

            // One RD alongside any number of CDs passes; two or more active RDs block the wizard.
            if (PocetVzdalenych > 1)
                return new VysledekOpravneni(false,
                    $"Tenhle provoz běží s replikacemi a má {Vzdalenych(PocetVzdalenych)}.",
                    "Průvodce umí nastavit EET 2.0 jen tam, kde je jednoznačné, které databázi "
                    + "patří číselné řady. V takhle členěném provozu to musí nastavit technik – "
                    + "zavolejte prosím podporu.");

            return null;
        }
    }

    /// <summary>Popis pro zápisník.</summary>
    public string Popis
    {
        get
        {
            if (!Replikovano)
                return "bez replikací";
            var pocet = Ucastnici.Count;
            return $"replikovaný provoz, {Databazi(pocet)} "
                + $"({PocetKonsolidovanych}× CD, {PocetVzdalenych}× RD)"
                + (NaseRole == null ? "" : $", připojeni k {NaseRole}");
        }
    }

    /// <summary>
    /// Shared instance with an empty list and no role; it reports as "bez replikací".
    /// </summary>
    public static readonly Topologie Nezjisteno = new([], null);
}
