/*
 * Gives each test its own PostgreSQL database, copied from a template database, and drops it again
 * afterwards. ZAsync creates the copy, and LibpqSpojeni and Provoz hand its address to the code
 * under test. SqlAsync changes the copy directly, and DisposeAsync clears Npgsql's connection
 * pools before dropping the copy.
 */
using EetCertifikat.Core.Prostredi;
using Npgsql;

namespace EetCertifikat.Testy;

/// <summary>
/// Tests in this collection do not run in parallel with other test collections.
/// </summary>
[CollectionDefinition("databáze", DisableParallelization = true)]
public class DatabazeKolekce;

/// <summary>
/// Kopie databáze ze stand-inu (stubs/pripravit-databaze.sh) jen pro jeden test.
/// </summary>
internal sealed class DocasnaDatabaze : IAsyncDisposable
{
    /// <summary>Databáze s konfigurační funkcí.</summary>
    public const string SFunkci = "lanrivan_eet";

    /// <summary>Starší databáze bez funkce.</summary>
    public const string BezFunkce = "lanrivan_eet_stara";

    private const string Server = "Host=localhost;Port=5432;Username=lanrivan;Password=lanrivan";

    private DocasnaDatabaze(string jmeno) => Jmeno = jmeno;

    public string Jmeno { get; }

    public string LibpqSpojeni => $"host=localhost port=5432 dbname={Jmeno} user=lanrivan password=lanrivan";

    public Provoz Provoz() => new() { Sekce = "Test", Nazev = "Testovací provoz", ConnectionString = LibpqSpojeni };

    public static async Task<DocasnaDatabaze> ZAsync(string sablona)
    {
        // The name is "eet_test_" plus the first 12 hex digits of a GUID written without hyphens.
        // That gives 21 lowercase characters, which PostgreSQL accepts as an unquoted identifier.
        var db = new DocasnaDatabaze("eet_test_" + Guid.NewGuid().ToString("N")[..12]);
        await using var spojeni = new NpgsqlConnection(Server + ";Database=postgres");
        await spojeni.OpenAsync();
        // PostgreSQL copies the template, so the template must have no open sessions while this
        // runs.
        await using var cmd = new NpgsqlCommand($"create database {db.Jmeno} template {sablona}", spojeni);
        await cmd.ExecuteNonQueryAsync();
        return db;
    }

    /// <summary>Příkaz přímo v kopii, mimo průvodce (jako by databázi mezitím změnil někdo jiný).</summary>
    public async Task<object?> SqlAsync(string sql)
    {
        // With pooling off, the connection really closes after each call instead of staying idle
        // against the copy.
        await using var spojeni = new NpgsqlConnection($"{Server};Database={Jmeno};Pooling=false");
        await spojeni.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, spojeni);
        return await cmd.ExecuteScalarAsync();
    }

    public async ValueTask DisposeAsync()
    {
        NpgsqlConnection.ClearAllPools();
        await using var spojeni = new NpgsqlConnection(Server + ";Database=postgres");
        await spojeni.OpenAsync();
        // The force option ends any sessions still connected, so the drop does not fail on a
        // leftover connection.
        await using var cmd = new NpgsqlCommand($"drop database if exists {Jmeno} with (force)", spojeni);
        await cmd.ExecuteNonQueryAsync();
    }
}
