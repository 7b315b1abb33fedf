/*
 * Immutable records that carry the outcome of a write, with an optional read-back check, plus a
 * permission verdict and EET settings; none of them holds any logic.
 */
namespace EetCertifikat.Core.Databaze;

public sealed record PrebijejiciPokladna(int Parmid, string Parametr, string Nazev);

/// <summary>
/// Every member after Uspech is optional, so new VysledekZapisu(true) leaves Zapsano false and all
/// lists and texts null.
/// </summary>
public sealed record VysledekZapisu(
    bool Uspech,
    string? Chyba = null,
    string? CoSTim = null,
    IReadOnlyList<PrebijejiciPokladna>? Prebijejici = null,
    IReadOnlyList<string>? Chybejici = null,
    bool Zapsano = false,
    ZpetnaKontrola? Kontrola = null);

public sealed record ZpetnaKontrola(
    string? SerioveCislo,
    DateTime PlatnyDo,
    string? Poplatnik,
    bool KlicZasifrovany,
    IReadOnlyList<string> Overeno,
    IReadOnlyList<string> Neshody)
{
    /// <summary>
    /// This sits outside the positional parameters, so it stays null unless an object initializer
    /// sets it.
    /// </summary>
    public bool? KlicRozsifrovatelny { get; init; }
}

public sealed record VysledekOpravneni(bool Smi, string? Duvod = null, string? CoSTim = null);

public sealed record NastaveniEet(
    string? Url = null,
    string? IdJednotky = null,
    IReadOnlyDictionary<string, string>? Dalsi = null,
    string? KonfiguracePluginu = null,
    IReadOnlyList<EetCertifikat.Core.Nastaveni.NavrzenaRada>? NoveRady = null);
