/*
 * Records describing a settings catalog: named groups of parameter definitions, each with a value
 * type, optional choice lists or list source, an optional regex pattern and fixed value, and an
 * optional confirmation per group.
 */
using System.Text.RegularExpressions;

namespace EetCertifikat.Core.Nastaveni;

public sealed record PevnaHodnota(string Hodnota, string Popisek, string Vysvetleni);

public sealed record Potvrzeni(string Otazka, string Vysvetleni, string Klic2Rozhoduje);

public sealed record SkupinaParametru(
    string Nazev,
    string Popis,
    IReadOnlyList<DefiniceParametru> Polozky,
    Potvrzeni? Potvrzeni = null
);

public sealed record DefiniceParametru(
    string Klic,
    string Klic2,
    string Nazev,
    TypHodnoty Typ,
    bool Spousteci,
    string Popis,
    IReadOnlyList<VyctovaHodnota> Vycet,
    ZdrojSeznamu Zdroj,
    bool VybratVic,
    IReadOnlyList<Moznost> Moznosti,
    bool VlastniHodnota,
    string? Vzor,
    string? NapovedaKTvaru,
    Zavislost? Zavislost = null,
    PevnaHodnota? Pevna = null
)
{
    /// <summary>
    /// A null list counts as empty, so selection requires entries or a list source other than
    /// Zadny.
    /// </summary>
    public bool JeVyber => Vycet?.Count > 0 || Moznosti?.Count > 0 || Zdroj != ZdrojSeznamu.Zadny;

    /// <summary>
    /// Without a pattern, or for blank input, any value passes; otherwise the trimmed value must
    /// match somewhere, unless the pattern is anchored.
    /// </summary>
    public bool TvarSedi(string? hodnota) =>
        Vzor is null || string.IsNullOrWhiteSpace(hodnota) || Regex.IsMatch(hodnota.Trim(), Vzor);
}
