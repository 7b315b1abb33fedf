namespace EetCertifikat.Core.Databaze;

/// <summary>
/// One parameter definition row. Every field is nullable, so an absent value stays null instead of
/// becoming zero or empty. Being a record, two rows with equal fields compare equal.
/// </summary>
public sealed record RadekDefinice(
    int? Padiid, string? Klic, string? Klic2, string? Nazev, string? Vychozi, string? Razeni);

/// <summary>Jeden řádek tabulky Parmd (uložené parametry).</summary>
public sealed record RadekHodnoty(
    int Parmid, string? Klic, string? Hodnota, bool? Zadano = null, bool? Rozsifrovatelny = null);

/// <summary>Řádek tabulky Parbd (sady parametrů).</summary>
public sealed record RadekSady(int Parmid, string? Nazev, bool Globalni);

/// <summary>Řádek tabulky Pluga.</summary>
public sealed record RadekPluginu(bool? Aktivni, string? Konfigurace);

/// <summary>Řádek tabulky Lookd (obecných seznamů).</summary>
public sealed record RadekSeznamu(int? Id, string? Klic, string? Nazev);

/// <summary>Řádek tabulky Seqnd (číselné řady).</summary>
public sealed record RadekRady(int? Seqnid, string? Key, string? Name, int? Dbflid);
