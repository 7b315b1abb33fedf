using System.Text.Json;

namespace EetCertifikat.Core.Databaze;

/// <summary>
/// Stav EET v databázi: hodnoty všech sad parametrů, plugin, seznamy k výběru a topologie
/// replikace. Vrací ho funkce <see cref="ConfigApp"/>; u starší databáze ho z tabulek sestaví
/// <see cref="ParametryEet"/>.
/// </summary>
public sealed record StavConfigApp(
    int? GlobalniParmid,
    IReadOnlyList<RadekHodnoty> Hodnoty,
    IReadOnlyList<RadekSady> Sady,
    RadekPluginu? Plugin,
    IReadOnlyCollection<string> ZnameKliceEetcz,
    IReadOnlyList<RadekSeznamu> TrasyPenez,
    IReadOnlyList<RadekSeznamu> SkupinyZakazniku,
    IReadOnlyList<RadekRady> Rady,
    Topologie Topologie)
{
    /// <summary>Hodnota v aktivní globální sadě, nebo <c>null</c>, když tam není.</summary>
    public string? Globalni(string plnyKlic) => VGlobalni(plnyKlic)?.Hodnota;

    /// <summary>Uložený soukromý klíč v globální sadě.</summary>
    public RadekHodnoty? SoukromyKlic => VGlobalni("EETCZ\\PRIVATNIKLIC");

    private RadekHodnoty? VGlobalni(string plnyKlic) => Hodnoty.FirstOrDefault(h =>
        h.Parmid == GlobalniParmid && string.Equals(h.Klic, plnyKlic, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Přečte výsledek funkce. Chybějící vlastnost hlásí <see cref="ConfigAppNeshoda"/>.
    /// </summary>
    internal static StavConfigApp Precist(JsonElement koren, string funkce)
    {
        JsonElement Vlastnost(JsonElement objekt, string jmeno)
            => objekt.ValueKind == JsonValueKind.Object && objekt.TryGetProperty(jmeno, out var hodnota)
                ? hodnota
                : throw ConfigAppNeshoda.ChybiVlastnost(funkce, jmeno, objekt);
        string? Text(JsonElement o, string jmeno) => Vlastnost(o, jmeno) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
        int? Cislo(JsonElement o, string jmeno) => Vlastnost(o, jmeno) is { ValueKind: JsonValueKind.Number } v ? v.GetInt32() : null;
        bool? Ano(JsonElement o, string jmeno) => Vlastnost(o, jmeno).ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
        List<T> Pole<T>(string jmeno, Func<JsonElement, T> radek) => [.. Vlastnost(koren, jmeno).EnumerateArray().Select(radek)];
        RadekSeznamu Seznam(JsonElement s) => new(Cislo(s, "id"), Text(s, "klic"), Text(s, "nazev"));

        // Only CD and RD take part in replication; a NULL active flag counts as active, as in
        // Replikace.
        var databaze = Pole("databaze", d => new RadekDatabaze(Cislo(d, "dbflid"), Text(d, "key"), Text(d, "name") ?? "",
                Text(d, "dbname") ?? "", Ano(d, "active") ?? true, Text(d, "type") ?? ""))
            .Where(d => d.Type is "CD" or "RD")
            .Select(d => new DatabazeVTopologii(d.Type, d.DbName, d.Active))
            .ToList();
        var pripojeno = Text(koren, "pripojeno");
        var plugin = Vlastnost(koren, "plugin");

        return new StavConfigApp(
            Cislo(koren, "globalparmid"),
            Pole("hodnoty", h => new RadekHodnoty(Cislo(h, "parmid") ?? 0, Text(h, "klic"), Text(h, "hodnota"),
                null, Ano(h, "rozsifrovatelny"))),
            Pole("sady", s => new RadekSady(Cislo(s, "parmid") ?? 0, Text(s, "nazev"), Ano(s, "globalni") == true)),
            plugin.ValueKind == JsonValueKind.Object ? new RadekPluginu(Ano(plugin, "aktivni"), Text(plugin, "konfigurace")) : null,
            Pole("znameklice", k => k.GetString() ?? ""),
            Pole("trasypenez", Seznam),
            Pole("skupinyzakazniku", Seznam),
            Pole("rady", r => new RadekRady(Cislo(r, "seqnid"), Text(r, "key"), Text(r, "name"), Cislo(r, "dbflid"))),
            new Topologie(databaze, databaze.FirstOrDefault(d =>
                string.Equals(d.Nazev, pripojeno, StringComparison.OrdinalIgnoreCase))?.Typ));
    }
}
