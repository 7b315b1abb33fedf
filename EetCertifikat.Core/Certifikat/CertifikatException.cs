namespace EetCertifikat.Core.Certifikat;

/// <summary>
/// Chyba certifikátu s českým vysvětlením.
///
/// <c>CoSTim</c> říká, co s tím má uživatel dělat.
/// </summary>
public sealed class CertifikatException : Exception
{
    /// <summary>
    /// CoSTim holds guidance for the user, separate from the message describing the failure.
    /// </summary>
    public CertifikatException(string zprava, string coSTim, Exception? vnitrni = null) : base(zprava, vnitrni)
    {
        CoSTim = coSTim;
    }

    public string CoSTim { get; }
}
