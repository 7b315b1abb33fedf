namespace EetCertifikat.Core.Nastaveni;

/// <summary>Chyba čtení nebo zápisu konfigurace.</summary>
public sealed class KatalogException : Exception
{
    /// <summary>
    /// CoSTim is optional and may stay null; inner is passed through to the base exception
    /// unchanged, including null.
    /// </summary>
    public KatalogException(string zprava, string? coSTim = null, Exception? vnitrni = null)
        : base(zprava, vnitrni)
    {
        CoSTim = coSTim;
    }

    /// <summary>Čeho se chyba týká.</summary>
    public string? CoSTim { get; }
}
