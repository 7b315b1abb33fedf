using System.Text.Json.Nodes;
using EetCertifikat.Core.Certifikat;
using EetCertifikat.Core.Nastaveni;
using Npgsql;

namespace EetCertifikat.Core.Databaze;

/// <summary>
/// Parametry EET přímo v tabulkách, pro databázi bez funkce <see cref="ConfigApp"/>.
/// Čte je do stejného <see cref="StavConfigApp"/>, takže kontroly jsou stejné jako u funkce.
/// </summary>
public sealed class ParametryEet
{
    private const string Plugin = "EETCZ";

    private readonly LanrivanDb _db;

    public ParametryEet(LanrivanDb db) => _db = db;

    /// <summary>Plný klíč parametru: „URL“ je „EETCZ\URL“, plný klíč zůstává, jak je.</summary>
    public static string PlnyKlic(string klic2) => klic2.Contains('\\') ? klic2 : "EETCZ\\" + klic2;

    public async Task<int?> ZjistitGlobalniParmidAsync(CancellationToken ct = default)
    {
        // With several active sets the lowest PARMID wins, and with none the method returns null.
        await using var cmd = new NpgsqlCommand(
            "select PARMID from admin_lanrivan.P_GLOBPARAMS where ACTIVE order by PARMID limit 1", _db.Spojeni);
        return await cmd.ExecuteScalarAsync(ct) is int parmid ? parmid : null;
    }

    /// <summary>
    /// A whitespace-only EIC is reported as null. The whole state is read for this one value.
    /// </summary>
    public async Task<string?> PrecistEicAsync(CancellationToken ct = default)
        => (await NacistStavAsync(ct)).Globalni("EETCZ\\EIC") is { } eic && !string.IsNullOrWhiteSpace(eic) ? eic : null;

    /// <summary>Smí přihlášený uživatel nastavit EET a je kam ho uložit?</summary>
    public async Task<VysledekOpravneni> OveritPripravenostAsync(CancellationToken ct = default)
    {
        // The permission check comes first, so a user without the right gets the permission
        // message even when no global set exists.
        if (!await new SeznamyProVyber(_db).MaPravoAsync("SEPTIMAPP", "FIN\\TRZBYSELALL", ct))
        {
            _db.Zapisnik.Varovani("oprávnění", "chybí oprávnění SEPTIMAPP\\FIN\\TRZBYSELALL");
            return new VysledekOpravneni(false,
                "Tento účet nemá oprávnění „Zobrazovat tržby neomezenou dobu zpět“.",
                "Bez něj EET 2.0 nastavit nejde. Přihlaste se prosím účtem, který ho má – typicky tím, kterým v Manažeru nastavujete ceny a uživatele.");
        }

        if (await ZjistitGlobalniParmidAsync(ct) is null)
            return new VysledekOpravneni(false,
                "V databázi není aktivní sada globálních parametrů.",
                "Nastavení EET se nemá kam uložit. Zavolejte prosím podporu.");

        return new VysledekOpravneni(true);
    }

    public async Task<StavEet> ZjistitStavAsync(CancellationToken ct = default)
        => ProvozSpojeni.StavEetZ(await NacistStavAsync(ct));

    public async Task<IReadOnlyDictionary<string, string?>> PrecistVsechnyAsync(
        IEnumerable<string> polozky, CancellationToken ct = default)
    {
        var stav = await NacistStavAsync(ct);
        // Results are keyed by the caller's short key, and keys that differ only in case collapse
        // into one entry.
        var vysledek = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var klic in polozky)
            vysledek[klic] = stav.Globalni(PlnyKlic(klic));
        return vysledek;
    }

    public async Task<IReadOnlyCollection<string>> ZnameKliceAsync(CancellationToken ct = default)
        => (await NacistStavAsync(ct)).ZnameKliceEetcz;

    /// <summary>
    /// Zapíše certifikát, klíč a nastavení do globální sady, založí navržené číselné řady,
    /// uloží konfiguraci pluginu a zapne ho; pak zapsané přečte zpátky a zkontroluje.
    /// </summary>
    public async Task<VysledekZapisu> NahratAsync(PokladniCertifikat cert, NastaveniEet? nastaveni = null,
        IProgress<string>? postup = null, CancellationToken ct = default)
    {
        // The state before any write is kept as the baseline for the final check.
        var pred = await NacistStavAsync(ct);
        if (pred.GlobalniParmid is not { } globalni)
            return new VysledekZapisu(false, "V databázi není aktivní sada globálních parametrů.",
                "Nastavení EET se nemá kam uložit. Zavolejte prosím podporu.");

        // Series are created before the transaction: CiselneRady tries the next key after a taken
        // one, and a failed statement would abort a transaction.
        var zapis = new List<(string Klic, string Hodnota)>();
        var kliceRad = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var zalozene = new List<string>();
        foreach (var navrzena in nastaveni?.NoveRady ?? [])
        {
            postup?.Report("Zakládám číselnou řadu " + navrzena.Nazev);
            // Returning here leaves any series created earlier in this loop in the database, while
            // no parameter has been written yet.
            var zalozeni = await new CiselneRady(_db).ZalozitAsync(navrzena, ct);
            if (zalozeni.Rada is null)
                return new VysledekZapisu(false, zalozeni.Chyba, zalozeni.CoSTim);
            var klic = navrzena.Fiskalni ? ProvozSpojeni.KlicRadaFiskalni : ProvozSpojeni.KlicRadaNefiskalni;
            // The series key is recorded so ParametryKZapisu does not write the same key again
            // from Dalsi.
            kliceRad.Add(klic);
            zalozene.Add($"„{zalozeni.Rada.Nazev}“ ({zalozeni.Rada.Klic})");
            zapis.Add((klic, zalozeni.Rada.Klic));
        }
        zapis.AddRange(ProvozSpojeni.ParametryKZapisu(cert, nastaveni, kliceRad));

        var konfigurace = new JsonObject();
        foreach (var (klic, hodnota) in KonfiguracePluginu.PolozkyPruvodce(nastaveni?.KonfiguracePluginu ?? ""))
            konfigurace[klic] = hodnota;

        postup?.Report("Ukládám nastavení EET");
        try
        {
            // Parameter writes and the plugin row commit together. On a database error the
            // transaction is disposed without a commit, which rolls all of them back.
            await using var transakce = await _db.Spojeni.BeginTransactionAsync(ct);
            foreach (var (klic, hodnota) in zapis)
                await ZapsatAsync(globalni, klic, hodnota, ct);

            // Existing configuration is merged, not replaced: {"a":1,"b":2} merged with {"b":3}
            // gives {"a":1,"b":3}. coalesce is needed because NULL merged with anything stays
            // NULL. ACTIVATED is set to true either way.
            await using (var cmd = new NpgsqlCommand("""
                insert into admin_base.B_PLUGINACTIVE (PLUGIN, ACTIVATED, CONFIG)
                values (@plugin, true, @konfigurace::jsonb)
                on conflict (PLUGIN) do update
                set CONFIG = coalesce(B_PLUGINACTIVE.CONFIG, '{}'::jsonb) || excluded.CONFIG, ACTIVATED = true
                """, _db.Spojeni))
            {
                cmd.Parameters.AddWithValue("plugin", Plugin);
                cmd.Parameters.AddWithValue("konfigurace", konfigurace.ToJsonString());
                await cmd.ExecuteNonQueryAsync(ct);
            }
            await transakce.CommitAsync(ct);
        }
        catch (PostgresException ex)
        {
            // Only database errors are turned into a result. Cancellation and other exceptions
            // propagate.
            _db.Zapisnik.Chyba("parametry", $"zápis selhal ({ex.SqlState}): {ex.MessageText}", ex);
            // The series were created outside the transaction, so they stay after a rollback.
            return new VysledekZapisu(false, ex.MessageText, zalozene.Count == 0
                ? "Nic se neuložilo, databáze zůstala beze změny."
                : "Nastavení se neuložilo. V databázi zůstaly jen nově založené číselné řady: " + string.Join(", ", zalozene) + ".");
        }

        postup?.Report("Kontroluji, že se vše uložilo správně");
        return ProvozSpojeni.Zkontrolovat(pred, await NacistStavAsync(ct), cert, nastaveni);
    }

    /// <summary>Smaže pokladnám jejich vlastní hodnoty, aby platilo nastavení provozu.</summary>
    public async Task<VysledekZapisu> SjednotitPokladnyAsync(IEnumerable<PrebijejiciPokladna> pokladny,
        CancellationToken ct = default)
    {
        try
        {
            // All clears run in one transaction, so a database error leaves every register as it
            // was.
            await using var transakce = await _db.Spojeni.BeginTransactionAsync(ct);
            foreach (var p in pokladny)
                await ZapsatAsync(p.Parmid, p.Parametr, "", ct);
            await transakce.CommitAsync(ct);
        }
        catch (PostgresException ex)
        {
            _db.Zapisnik.Chyba("parametry", $"sjednocení selhalo ({ex.SqlState})", ex);
            return new VysledekZapisu(false, ex.MessageText, "Nastavení pokladen zůstalo beze změny.");
        }

        // Success is judged by re-reading, so overrides outside the given list also count as not
        // cleared.
        var nesjednocene = ProvozSpojeni.PrebijejiciZ(await NacistStavAsync(ct));
        return nesjednocene.Count == 0
            ? new VysledekZapisu(true)
            : new VysledekZapisu(false,
                $"U {nesjednocene.Count} pokladen se vlastní certifikát smazat nepodařilo.",
                "Zavolejte prosím podporu.", nesjednocene);
    }

    /// <summary>Zapíše hodnotu do sady; prázdná hodnota záznam smaže.</summary>
    private async Task ZapsatAsync(int parmid, string plnyKlic, string hodnota, CancellationToken ct)
    {
        // Keys are matched against P_PARAMDEF case-insensitively. The insert selects from
        // P_PARAMDEF, so an unknown key inserts no row instead of raising an error.
        await using var cmd = new NpgsqlCommand(hodnota.Length == 0
            ? """
              delete from admin_lanrivan.P_PARAMETRYITEM
              where PARMID = @parmid
                and PADIID in (select PADIID from admin_lanrivan.P_PARAMDEF where upper(KLIC) = upper(@klic))
              """
            : """
              insert into admin_lanrivan.P_PARAMETRYITEM (PARMID, PADIID, HODNOTA)
              select @parmid, PADIID, @hodnota from admin_lanrivan.P_PARAMDEF where upper(KLIC) = upper(@klic)
              on conflict (PARMID, PADIID) do update set HODNOTA = excluded.HODNOTA
              """, _db.Spojeni);
        cmd.Parameters.AddWithValue("parmid", parmid);
        cmd.Parameters.AddWithValue("klic", plnyKlic);
        cmd.Parameters.AddWithValue("hodnota", hodnota);
        // Zero affected rows triggers a warning only for writes. Deleting a value that was never
        // stored is not an error.
        if (await cmd.ExecuteNonQueryAsync(ct) == 0 && hodnota.Length > 0)
            _db.Zapisnik.Varovani("parametry", $"{plnyKlic}: databáze takový parametr nezná, nezapsáno");
    }

    /// <summary>Stav parametrů, sad a pluginu přečtený z tabulek.</summary>
    internal async Task<StavConfigApp> NacistStavAsync(CancellationToken ct = default)
    {
        var hodnoty = await CistAsync("""
            select i.PARMID, d.KLIC, i.HODNOTA
            from admin_lanrivan.P_PARAMETRYITEM i join admin_lanrivan.P_PARAMDEF d on d.PADIID = i.PADIID
            order by i.PARMID, d.KLIC
            """, r => new RadekHodnoty(r.GetInt32(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2)), ct);
        var sady = await CistAsync("select PARMID, NAZEV, GLOBALNI from admin_lanrivan.P_PARAMETRY order by PARMID",
            r => new RadekSady(r.GetInt32(0), r.IsDBNull(1) ? null : r.GetString(1), r.GetBoolean(2)), ct);
        // With no plugin row the list is empty, and FirstOrDefault then passes null as the plugin.
        var plugin = await CistAsync("select ACTIVATED, CONFIG::text from admin_base.B_PLUGINACTIVE where PLUGIN = @plugin",
            r => new RadekPluginu(r.GetBoolean(0), r.IsDBNull(1) ? null : r.GetString(1)), ct, ("plugin", Plugin));
        var klice = await CistAsync("select KLIC2 from admin_lanrivan.P_PARAMDEF where SEKCE = @sekce order by KLIC2",
            r => r.GetString(0), ct, ("sekce", "EETCZ"));

        // The three lists stay empty and the topology is Nezjisteno. ProvozSpojeni loads lists and
        // topology through their own queries whenever no function state exists.
        return new StavConfigApp(await ZjistitGlobalniParmidAsync(ct), hodnoty, sady, plugin.FirstOrDefault(), klice,
            [], [], [], Topologie.Nezjisteno);
    }

    /// <summary>
    /// Reads every row into memory. The reader and the command are disposed before the list is
    /// returned.
    /// </summary>
    private async Task<List<T>> CistAsync<T>(string sql, Func<NpgsqlDataReader, T> radek, CancellationToken ct,
        params (string Jmeno, object Hodnota)[] parametry)
    {
        var vysledek = new List<T>();
        await using var cmd = new NpgsqlCommand(sql, _db.Spojeni);
        foreach (var (jmeno, hodnota) in parametry)
            cmd.Parameters.AddWithValue(jmeno, hodnota);
        await using var ctecka = await cmd.ExecuteReaderAsync(ct);
        while (await ctecka.ReadAsync(ct))
            vysledek.Add(radek(ctecka));
        return vysledek;
    }
}
