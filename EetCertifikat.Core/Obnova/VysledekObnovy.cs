using EetCertifikat.Core.Certifikat;

namespace EetCertifikat.Core.Obnova;

/// <summary>
/// Výsledek obnovy certifikátu.
/// </summary>
public sealed record VysledekObnovy(
    bool Uspech,
    PokladniCertifikat? Certifikat = null,
    string? Heslo = null,
    string? Chyba = null,
    string? CoSTim = null);
