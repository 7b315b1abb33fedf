using System.Text.Json;
using Npgsql;

namespace EetCertifikat.Core.Databaze;

/// <summary>
/// Konfigurační funkce databáze <c>admin_lanrivan.P_SPZ_EET_PARAM</c>: vrací celý stav EET
/// a ukládá JSON, který sestaví <see cref="VstupConfigApp"/>. Starší databáze ji nemají.
/// </summary>
public sealed class ConfigApp
{
    private const string Funkce = "admin_lanrivan.P_SPZ_EET_PARAM";

    private readonly LanrivanDb _db;

    public ConfigApp(LanrivanDb db) => _db = db;

    /// <summary>
    /// Stav EET z funkce, nebo <c>null</c>, když ji databáze nezná. Chyba databáze jde dál jako
    /// <see cref="PostgresException"/>.
    /// </summary>
    public async Task<StavConfigApp?> NacistAsync(CancellationToken ct = default)
    {
        await using (var cmd = new NpgsqlCommand(
            "select to_regprocedure('admin_lanrivan.p_spz_eet_param(jsonb, text)') is not null", _db.Spojeni))
        {
            if (await cmd.ExecuteScalarAsync(ct) is not true)
            {
                _db.Zapisnik.Info("configapp", $"databáze funkci {Funkce} nezná, parametry se čtou přímo z tabulek");
                return null;
            }
        }

        return await ZavolatAsync(null, null, ct);
    }

    /// <summary>Uloží vstup funkce a vrátí stav po uložení.</summary>
    public Task<StavConfigApp> UlozitAsync(string json, string text, CancellationToken ct = default)
        => ZavolatAsync(json, text, ct);

    private async Task<StavConfigApp> ZavolatAsync(string? json, string? text, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand($"select {Funkce}(@vstup::jsonb, @text)", _db.Spojeni);
        cmd.Parameters.AddWithValue("vstup", (object?)json ?? DBNull.Value);
        cmd.Parameters.AddWithValue("text", (object?)text ?? DBNull.Value);
        var vysledek = await _db.Zapisnik.ZmeritAsync("configapp", json is null ? "načtení stavu" : "uložení",
            async () => await cmd.ExecuteScalarAsync(ct) as string);

        using var dokument = JsonDocument.Parse(vysledek ?? "null");
        return StavConfigApp.Precist(dokument.RootElement, Funkce);
    }
}
