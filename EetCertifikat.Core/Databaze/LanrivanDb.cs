using EetCertifikat.Core.Zpravy;
using EetCertifikat.Core.Prostredi;
using Npgsql;

namespace EetCertifikat.Core.Databaze;

/// <summary>Výsledek pokusu o přihlášení do Septimu.</summary>
public sealed record VysledekPrihlaseni(bool Uspech, string? Detail = null);

/// <summary>
/// Připojení do Lanrivan databáze a přihlášená session Septimu.
/// </summary>
public sealed class LanrivanDb : IAsyncDisposable
{
    /// <summary>
    /// Aplikace, za kterou se uživatel přihlašuje v <c>admin_core.SESSIONLogin</c>.
    /// </summary>
    private const string APLIKACE_PRO_LOGIN = "ENGINE";

    /// <summary>
    /// Název spojení, který vidí server v pg_stat_activity.
    /// </summary>
    private const string NAZEV_SPOJENI = "EETCERTWIZ";

    private readonly NpgsqlConnection _spojeni;

    private LanrivanDb(NpgsqlConnection spojeni, Zapisnik zapisnik)
    {
        _spojeni = spojeni;
        Zapisnik = zapisnik;
    }

    /// <summary>ID session Septimu, nebo <c>null</c> před přihlášením.</summary>
    public string? SessionId { get; private set; }

    /// <summary>Je navázána přihlášená session Septimu?</summary>
    public bool Prihlasen => SessionId != null;

    /// <summary>Zápisník, do kterého <see cref="LanrivanDb"/> zaznamenává běh.</summary>
    public Zapisnik Zapisnik { get; }

    /// <summary>
    /// Otevře spojení s Lanrivan databází.
    /// </summary>
    /// <param name="libpqConnString">
    /// Libpq connection string, viz
    /// <see cref="Provoz.ConnectionString"/>.
    /// </param>
    /// <param name="zapisnik">
    /// Zápisník běhu. Bez argumentu jde jen do paměti.
    /// </param>
    public static async Task<LanrivanDb> PripojitAsync(
        string libpqConnString,
        Zapisnik? zapisnik = null,
        CancellationToken ct = default)
    {
        // Without a supplied log everything goes to memory only, so every later Info and Chyba
        // call still has a target.
        var z = zapisnik ?? Zapisnik.DoPameti();
        var str = PrevestConnectionString(libpqConnString);

        // The builder is used only to log the parsed parts; the password is left out of the
        // message.
        var popis = new NpgsqlConnectionStringBuilder(str);
        z.Info("databáze", $"připojuji se: host={popis.Host} port={popis.Port} "
                           + $"db={popis.Database} user={popis.Username}");

        var spojeni = new NpgsqlConnection(str);
        try
        {
            await z.ZmeritAsync("databáze", "otevření spojení",
                () => spojeni.OpenAsync(ct));
        }
        catch
        {
            // The connection is disposed on a failed open because the caller never receives a
            // LanrivanDb to dispose.
            await spojeni.DisposeAsync();
            throw;
        }

        z.Info("databáze", $"připojeno, server {spojeni.PostgreSqlVersion}");
        return new LanrivanDb(spojeni, z);
    }

    /// <summary>
    /// Přihlásí uživatele Septimu a navede session.
    /// </summary>
    /// <remarks>
    /// Postup:
    /// 1. <c>SELECT a_SESSIONID FROM admin_core.SESSIONLogin(&lt;jmeno&gt;, &lt;heslo&gt;, 'ENGINE', NULL, true)</c>
    ///    — vrátí session ID.
    /// 2. Po úspěšném přihlášení zapíše do zápisníku verze modulů
    ///    z <c>B_MODULGetFullVersions()</c>.
    /// </remarks>
    public async Task<VysledekPrihlaseni> PrihlasitAsync(string jmeno, string heslo, CancellationToken ct = default)
    {
        try
        {
            await using var cmd = new NpgsqlCommand(
                "select a_SESSIONID\r\n"
                + "from admin_core.SESSIONLogin(@jmeno, @heslo, @app, null, true)",
                _spojeni);
            cmd.Parameters.AddWithValue("jmeno", jmeno);
            cmd.Parameters.AddWithValue("heslo", heslo);
            cmd.Parameters.AddWithValue("app", APLIKACE_PRO_LOGIN);

            // Heslo se do záznamu nezapisuje nikdy — jen jeho délka.
            Zapisnik.Info("přihlášení", $"SESSIONLogin(jmeno='{jmeno}', heslo=<{heslo.Length} znaků>, app='{APLIKACE_PRO_LOGIN}')");

            var id = await Zapisnik.ZmeritAsync("přihlášení", "SESSIONLogin",
                async () => (await cmd.ExecuteScalarAsync(ct))?.ToString());
            SessionId = id;

            Zapisnik.Info("přihlášení", Prihlasen
                ? "přihlášení proběhlo, session vytvořena"
                : "SESSIONLogin nevrátil session");

            // Module versions are read only with a live session, and failures there never change
            // the login result.
            if (Prihlasen)
                await ZapsatVerzeAsync(ct);

            return new VysledekPrihlaseni(Prihlasen);
        }
        catch (PostgresException ex) when (JeChybaPrihlaseni(ex))
        {
            SessionId = null;
            Zapisnik.Chyba("přihlášení", "SESSIONLogin odmítnut", ex);
            return new VysledekPrihlaseni(false,
                $"{ex.SqlState}: {ex.MessageText}");
        }
    }

    private async Task ZapsatVerzeAsync(CancellationToken ct)
    {
        try
        {
            await using var cmd = new NpgsqlCommand(
                "select KLIC, FULLVERSION from admin_base.B_MODULGetFullVersions()",
                _spojeni);
            await using var ctecka = await cmd.ExecuteReaderAsync(ct);
            var verze = new List<string>();
            while (await ctecka.ReadAsync(ct))
            {
                // GetString throws on NULL, and the outer catch then turns this into a single
                // warning for the whole list.
                var klic = ctecka.GetString(0).Trim();
                // FULLVERSION je mezerami doplněný text s tečkami na konci.
                var v = ctecka.GetString(1).Trim(' ', '.');
                // Modules whose version is only spaces and dots are left out, e.g. "   ..." trims
                // to empty.
                if (v.Length > 0)
                    verze.Add($"{klic} {v}");
            }

            Zapisnik.Info("verze", verze.Count == 0
                ? "databáze čísla verzí modulů nevede"
                : string.Join(", ", verze));
        }
        catch (Exception ex)
        {
            // Volitelná informace — chyba jde jen do zápisníku jako varování.
            Zapisnik.Varovani("verze", $"verzi Septimu se nepodařilo zjistit: {ex.Message}");
        }
    }

    /// <summary>
    /// PG SQLSTATE, které Lanrivan vrací při neplatném přihlášení.
    /// </summary>
    private static bool JeChybaPrihlaseni(PostgresException ex) =>
        ex.SqlState == "ASWER";

    /// <summary>
    /// Odkaz na <see cref="NpgsqlConnection"/> pro další dotazy.
    /// </summary>
    public NpgsqlConnection Spojeni => _spojeni;

    public async ValueTask DisposeAsync()
    {
        // Odhlášení session před zavřením spojení.
        if (Prihlasen)
        {
            try
            {
                await using var cmd = new NpgsqlCommand("select admin_core.SESSIONLogout()", _spojeni);
                await cmd.ExecuteNonQueryAsync();
            }
            catch
            {
                // swallow — při Dispose už to nemá smysl řešit.
            }
        }
        await _spojeni.DisposeAsync();
    }

    /// <summary>
    /// Převede libpq connection string na <see cref="NpgsqlConnection"/>
    /// connection string. Podporované klíče: host, hostaddr, port,
    /// dbname, database, user, username, password, sslmode,
    /// connect_timeout. Ostatní parametry (application_name, …) se ignorují.
    /// </summary>
    public static string PrevestConnectionString(string libpq)
    {
        // Defaults are set before parsing, so a connect_timeout in the string overrides the 15
        // seconds, while the command timeout and application name always stay fixed.
        var csb = new NpgsqlConnectionStringBuilder
        {
            ApplicationName = NAZEV_SPOJENI,
            Timeout = 15,         // sekundy pro otevření spojení
            CommandTimeout = 60,  // sekundy pro dotazy
        };

        foreach (var dvojice in Provoz.RozdelitPodleMezer(libpq))
        {
            var rovno = dvojice.IndexOf('=');
            // Pieces with no '=' or with '=' first have no key and are skipped.
            if (rovno <= 0) continue;
            // Keys are matched in lower case, but values keep their case, since passwords and
            // database names can depend on it.
            var klic = dvojice[..rovno].Trim().ToLowerInvariant();
            var hodnota = dvojice[(rovno + 1)..].Trim();

            switch (klic)
            {
                case "host":
                // host and hostaddr write the same field, so whichever comes later in the string
                // wins.
                case "hostaddr":
                    csb.Host = hodnota;
                    break;
                // An unparsable port or timeout and an unknown sslmode fall through without error,
                // leaving the default value in place.
                case "port" when int.TryParse(hodnota, out var port):
                    csb.Port = port;
                    break;
                case "dbname":
                case "database":
                    csb.Database = hodnota;
                    break;
                case "user":
                case "username":
                    csb.Username = hodnota;
                    break;
                case "password":
                    csb.Password = hodnota;
                    break;
                // libpq writes the modes with a hyphen (verify-full), the enum without one (VerifyFull).
                case "sslmode" when Enum.TryParse<SslMode>(hodnota.Replace("-", ""), ignoreCase: true, out var mode):
                    csb.SslMode = mode;
                    break;
                case "connect_timeout" when int.TryParse(hodnota, out var t):
                    csb.Timeout = t;
                    break;
            }
        }

        // The builder has no host default, so this throws when the string gave no usable host.
        if (string.IsNullOrWhiteSpace(csb.Host))
            throw new InvalidOperationException(
                "V connection stringu chybí adresa serveru (host). Zkontrolujte Manazer.ini.");

        return csb.ConnectionString;
    }
}
