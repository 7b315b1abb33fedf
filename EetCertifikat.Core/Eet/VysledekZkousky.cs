namespace EetCertifikat.Core.Eet;

/// <summary>
/// Výsledek ověřovacího SOAP dotazu na adresu služby EET.
/// </summary>
public sealed record VysledekZkousky(
    bool Prijato,
    string? Kod = null,
    int? KodChyby = null,
    string? TextChyby = null,
    IReadOnlyList<string>? Varovani = null,
    bool Neprodukcni = false,
    string? Chyba = null,
    string? CoSTim = null)
{
    /// <summary>Všechna varování dohromady.</summary>
    public IReadOnlyList<string> Vsechna => Varovani ?? [];
}
