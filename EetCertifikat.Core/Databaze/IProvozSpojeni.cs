/*
 * Declares the asynchronous operations of a database connection. Each method returns a Task and
 * takes an optional CancellationToken. The interface extends IAsyncDisposable, so callers release
 * it with await using. NahratAsync takes a PokladniCertifikat, optional NastaveniEet and an
 * optional IProgress<string> for text progress messages. NacistSeznamAsync selects its source by
 * ZdrojSeznamu.
 */
using EetCertifikat.Core.Certifikat;
using EetCertifikat.Core.Nastaveni;
using EetCertifikat.Core.Prostredi;

namespace EetCertifikat.Core.Databaze;

/// <summary>
/// Spojení s provozní databází.
/// </summary>
public interface IProvozSpojeni : IAsyncDisposable
{
    Task<VysledekPrihlaseni> PrihlasitAsync(string jmeno, string heslo, CancellationToken ct = default);

    Task<int?> ZjistitGlobalniParmidAsync(CancellationToken ct = default);

    Task<string> PrecistEicAsync(CancellationToken ct = default);

    Task<VysledekOpravneni> OveritPripravenostAsync(CancellationToken ct = default);

    Task<Topologie> ZjistitTopologiiAsync(CancellationToken ct = default);

    Task<StavEet> ZjistitStavAsync(CancellationToken ct = default);

    Task<IReadOnlyDictionary<string, string>> PrecistVsechnyAsync(
        IEnumerable<string> polozky, CancellationToken ct = default);

    Task<IReadOnlyCollection<string>> ZnameKliceAsync(CancellationToken ct = default);

    Task<VysledekSeznamu> NacistSeznamAsync(ZdrojSeznamu zdroj, CancellationToken ct = default);

    Task<bool> SmiZakladatRadyAsync(CancellationToken ct = default);

    Task<VysledekZapisu> NahratAsync(PokladniCertifikat cert, NastaveniEet? nastaveni = null,
        IProgress<string>? postup = null, CancellationToken ct = default);

    Task<VysledekZapisu> SjednotitPokladnyAsync(IEnumerable<PrebijejiciPokladna> pokladny,
        CancellationToken ct = default);
}
