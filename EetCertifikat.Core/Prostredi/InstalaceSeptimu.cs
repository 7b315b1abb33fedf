namespace EetCertifikat.Core.Prostredi;

/// <summary>Nalezená instalace: složka, její <c>Manazer.ini</c> a provozy z něj.</summary>
public sealed class InstalaceSeptimu
{
    public required string Slozka { get; init; }

    public required string CestaKIni { get; init; }

    /// <summary>Odkud se o složce ví, např. „zadaná složka“.</summary>
    public required string JakNalezeno { get; init; }

    public required IReadOnlyList<Provoz> Provozy { get; init; }

    /// <summary>Řádek v seznamu instalací.</summary>
    public string Popis => $"{Slozka} ({JakNalezeno}, provozů: {Provozy.Count})";
}

/// <summary>Výsledek hledání: nalezené instalace, nebo důvod, proč se žádná nenašla.</summary>
public sealed record VysledekHledani(
    IReadOnlyList<InstalaceSeptimu> Instalace,
    DuvodNenalezeni? Duvod,
    string? Podrobnost)
{
    /// <summary>Prohledání disku utnul časový rozpočet.</summary>
    public bool Neuplne { get; init; }

    public bool Naslo => Instalace.Count > 0;
}
