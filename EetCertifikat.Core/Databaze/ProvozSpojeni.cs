/*
 * Connects to one operations database and serves reads and writes of the EET settings from one of
 * two backends: the ConfigApp database function when the database has it, or ParametryEet and
 * related helpers that work with parameters directly. Most public methods first call StavAsync,
 * which loads the ConfigApp state once and caches both the state and whether the function exists.
 * A null state sends the call to the direct backend. A write through the function sends one
 * VstupConfigApp JSON document, caches the state the save returns, and then checks that state by
 * reading back the certificate, private key and written values. The static helpers take a state
 * snapshot, so they can be checked without a database.
 */
using System.Security.Cryptography.X509Certificates;
using EetCertifikat.Core.Certifikat;
using EetCertifikat.Core.Nastaveni;
using EetCertifikat.Core.Prostredi;
using EetCertifikat.Core.Zpravy;
using Npgsql;

namespace EetCertifikat.Core.Databaze;

/// <summary>
/// Spojení na databázi provozu. Když databáze zná funkci <see cref="ConfigApp"/>, čte
/// a zapisuje nastavení EET přes ni; jinak přímo přes parametry (<see cref="ParametryEet"/>).
/// </summary>
public sealed class ProvozSpojeni : IProvozSpojeni
{
    /// <summary>
    /// These are the keys that proposed fiscal and non-fiscal number series are written to.
    /// ParametryKZapisu and Porovnat both leave them out of the extra Dalsi values, so a series key
    /// is not also written or compared as a plain parameter.
    /// </summary>
    internal const string KlicRadaFiskalni = "EETCZ\\IDENTCISELRADAFISKALUCTY";
    internal const string KlicRadaNefiskalni = "EETCZ\\IDENTCISELRADANEFISKALUCTY";

    private readonly LanrivanDb _db;
    private readonly ParametryEet _parametry;

    /// <summary>
    /// Wraps the ConfigApp function on the same connection as _db. It is used both to load the
    /// state and to save through it.
    /// </summary>
    private readonly ConfigApp _funkce;
    /// <summary>
    /// Holds the cached function state. It is set by the first successful load and replaced by the
    /// state returned from each successful save.
    /// </summary>
    private StavConfigApp? _stav;
    /// <summary>
    /// This is null until the first load. After that it is true if the load returned a state and
    /// false if it did not. A false value makes StavAsync return null without querying again.
    /// </summary>
    private bool? _maFunkce;

    /// <summary>
    /// All helpers share the one connection held in _db, so disposing this object closes it for all
    /// of them.
    /// </summary>
    private ProvozSpojeni(LanrivanDb db)
    {
        _db = db;
        _parametry = new ParametryEet(db);
        _funkce = new ConfigApp(db);
    }

    /// <summary>
    /// Připojí se k databázi provozu.
    /// </summary>
    public static async Task<IProvozSpojeni> OtevritAsync(
        Provoz provoz, Zapisnik? zapisnik = null, CancellationToken ct = default)
        => new ProvozSpojeni(
            await LanrivanDb.PripojitAsync(provoz.ConnectionString, zapisnik, ct));

    /// <summary>
    /// Továrna, která otevírá toto spojení s daným zápisníkem.
    /// </summary>
    public static OtevritSpojeni Tovarna(Zapisnik zapisnik)
        => (provoz, ct) => OtevritAsync(provoz, zapisnik, ct);

    /// <summary>
    /// Login goes straight to the connection and does not load or use the ConfigApp state.
    /// </summary>
    public Task<VysledekPrihlaseni> PrihlasitAsync(
        string? jmeno, string? heslo, CancellationToken ct = default)
        => _db.PrihlasitAsync(jmeno, heslo, ct);

    /// <summary>
    /// With the function, the parmid of the global set comes from the cached state. Without it,
    /// ParametryEet looks it up.
    /// </summary>
    public async Task<int?> ZjistitGlobalniParmidAsync(CancellationToken ct = default)
    {
        var stav = await StavAsync(ct);
        return stav is not null ? stav.GlobalniParmid : await _parametry.ZjistitGlobalniParmidAsync(ct);
    }

    public async Task<string?> PrecistEicAsync(CancellationToken ct = default)
    {
        var stav = await StavAsync(ct);
        // A null, empty or whitespace-only EIC in the state is returned as null.
        return stav is not null ? Neprazdne(stav.Globalni("EETCZ\\EIC")) :
            await _parametry.PrecistEicAsync(ct);
    }

    public async Task<VysledekOpravneni> OveritPripravenostAsync(CancellationToken ct = default)
    {
        StavConfigApp? stav;
        try
        {
            // Only a PostgresException with this one hint is turned into a refusal here. It uses
            // the same title and text that PrelozitChybuFunkce gives for that hint, and other
            // exceptions propagate. Because StavAsync sets nothing when the load throws, a later
            // call will try the load again.
            stav = await StavAsync(ct);
        }
        catch (PostgresException ex) when (ex.Hint == "2100401")
        {
            _db.Zapisnik.Varovani("configapp", "chybí oprávnění SEPTIMAPP\\FIN\\TRZBYSELALL: " + ex.MessageText);
            return new VysledekOpravneni(false,
                "Tento účet nemá oprávnění „Zobrazovat tržby neomezenou dobu zpět“.",
                "Bez něj EET 2.0 nastavit nejde. Přihlaste se prosím účtem, který ho má – typicky tím, kterým v Manažeru nastavujete ceny a uživatele.");
        }

        // When there is no state, ZjistitTopologiiAsync calls StavAsync again. It gets the cached
        // null and falls back to Replikace.
        var topologie = stav?.Topologie ?? await ZjistitTopologiiAsync(ct);
        // A topology objection is returned before any permission or readiness check.
        if (topologie.Namitka is { } namitka)
            return namitka;

        // With the function, a successful state load counts as readiness. Without it, ParametryEet
        // runs its own check.
        return stav is not null ? new VysledekOpravneni(true, null, null) : await _parametry.OveritPripravenostAsync(ct);
    }

    public async Task<Topologie> ZjistitTopologiiAsync(CancellationToken ct = default)
    {
        var stav = await StavAsync(ct);
        return stav is not null ? stav.Topologie : await new Replikace(_db).ZjistitAsync(ct);
    }

    public async Task<StavEet> ZjistitStavAsync(CancellationToken ct = default)
    {
        var stav = await StavAsync(ct);
        return stav is not null ? StavEetZ(stav) : await _parametry.ZjistitStavAsync(ct);
    }

    public async Task<IReadOnlyDictionary<string, string?>> PrecistVsechnyAsync(
        IEnumerable<string> polozky, CancellationToken ct = default)
    {
        var stav = await StavAsync(ct);
        if (stav is null)
            return await _parametry.PrecistVsechnyAsync(polozky, ct);

        // Keys are looked up in their full form through ParametryEet.PlnyKlic but stored under the
        // caller's short key. The dictionary ignores case, so two requested keys that differ only
        // in case end up as one entry, and the later one wins.
        var vysledek = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var klic in polozky)
            vysledek[klic] = stav.Globalni(ParametryEet.PlnyKlic(klic));
        return vysledek;
    }

    public async Task<IReadOnlyCollection<string>> ZnameKliceAsync(CancellationToken ct = default)
    {
        var stav = await StavAsync(ct);
        return stav is not null ? stav.ZnameKliceEetcz : await _parametry.ZnameKliceAsync(ct);
    }

    public async Task<VysledekSeznamu> NacistSeznamAsync(ZdrojSeznamu zdroj, CancellationToken ct = default)
    {
        // The && short-circuits, so receptury never load the state. They always go through
        // SeznamyProVyber because SeznamZ has no case for them and would return an empty list.
        if (zdroj != ZdrojSeznamu.Receptury && (await StavAsync(ct)) is { } stav)
            return SeznamZ(stav, zdroj);

        return await new SeznamyProVyber(_db).NacistAsync(zdroj, ct);
    }

    /// <summary>
    /// With the function, creating series is always allowed, because the function creates proposed
    /// series when it saves. Without it, CiselneRady decides.
    /// </summary>
    public async Task<bool> SmiZakladatRadyAsync(CancellationToken ct = default)
        => (await StavAsync(ct)) is not null
           || await new CiselneRady(_db).SmiZakladatAsync(ct);

    public async Task<VysledekZapisu> NahratAsync(
        PokladniCertifikat cert, NastaveniEet? nastaveni = null,
        IProgress<string>? postup = null, CancellationToken ct = default)
    {
        var stav = await StavAsync(ct);
        return stav is not null
            ? await NahratPresFunkciAsync(stav, cert, nastaveni, postup, ct)
            : await _parametry.NahratAsync(cert, nastaveni, postup, ct);
    }

    public async Task<VysledekZapisu> SjednotitPokladnyAsync(
        IEnumerable<PrebijejiciPokladna> pokladny, CancellationToken ct = default)
        => (await StavAsync(ct)) is not null
            ? await SjednotitPresFunkciAsync(pokladny, ct)
            : await _parametry.SjednotitPokladnyAsync(pokladny, ct);

    /// <summary>
    /// Closes the shared connection. Helpers built on _db must not be used after this.
    /// </summary>
    public ValueTask DisposeAsync() => _db.DisposeAsync();

    /// <summary>
    /// Vrací stav <c>ConfigApp</c> z databáze, nebo <c>null</c> u Septimu, který ji nezná.
    /// Výsledek si drží, aby se databáze neptala opakovaně.
    /// </summary>
    private async ValueTask<StavConfigApp?> StavAsync(CancellationToken ct)
    {
        // The absence check comes first, so a database without the function is asked only once per
        // connection.
        if (_maFunkce is false)
            return null;
        if (_stav is not null)
            return _stav;

        // If NacistAsync throws, neither field is assigned and the next call tries again.
        _stav = await _funkce.NacistAsync(ct);
        _maFunkce = _stav is not null;
        return _stav;
    }

    // ==================================================================
    // Čtení
    // ==================================================================

    /// <summary>
    /// Je čisté jen proto, aby se dala prověřit bez databáze.
    /// </summary>
    internal static StavEet StavEetZ(StavConfigApp stav) => new(
        stav.Plugin?.Aktivni,
        stav.Plugin?.Konfigurace,
        Neprazdne(stav.Globalni("EETCZ\\CERTIFIKAT")),
        Neprazdne(stav.Globalni("EETCZ\\EIC")),
        Neprazdne(stav.Globalni("EETCZ\\IDJEDNOTKY")),
        int.TryParse(stav.Globalni("EETCZ\\STAV"), out var s) ? s : null);

    /// <summary>
    /// Maps null, empty and whitespace-only values to null and returns any other value unchanged,
    /// without trimming.
    /// </summary>
    private static string? Neprazdne(string? hodnota)
        => string.IsNullOrWhiteSpace(hodnota) ? null : hodnota;

    /// <summary>
    /// Je čisté jen proto, aby se dala prověřit bez databáze. Vrací pokladny, které mají
    /// vlastní hodnotu mimo globální sadu.
    /// </summary>
    internal static IReadOnlyList<PrebijejiciPokladna> PrebijejiciZ(StavConfigApp stav)
    {
        // A row counts as an override when it belongs to a set other than the global one, its key
        // starts with EETCZPOKL\ in any case, and JeZadano says it is given. For example, with a
        // global parmid of 1, a given EETCZPOKL\ row in set 5 is reported with the name of set 5.
        // If no set has that parmid, the name is null.
        var parmidGlobalu = stav.GlobalniParmid;
        var nalezene = new List<PrebijejiciPokladna>();
        // Each matching row becomes its own entry, so a till that overrides several keys appears
        // once for each key.
        nalezene.AddRange(stav.Hodnoty
            .Where(h => h.Parmid != parmidGlobalu
                        && h.Klic.StartsWith("EETCZPOKL\\", StringComparison.OrdinalIgnoreCase)
                        && JeZadano(h))
            .Select(h => new PrebijejiciPokladna(
                h.Parmid,
                h.Klic,
                stav.Sady.FirstOrDefault(x => x.Parmid == h.Parmid)?.Nazev)));

        return nalezene;
    }

    /// <summary>
    /// Jestli je klíč ve svém záznamu zadán. Když to funkce neuvede, soudíme podle toho,
    /// je-li hodnota neprázdná.
    /// </summary>
    internal static bool JeZadano(RadekHodnoty h)
        => h.Zadano ?? !string.IsNullOrWhiteSpace(h.Hodnota);

    /// <summary>
    /// Lists the names of the two global values still blank after a save: the service URL first,
    /// then the unit ID. An empty list means both are set.
    /// </summary>
    internal static IReadOnlyList<string> ChybejiciZ(StavConfigApp stav)
    {
        var chybi = new List<string>();
        if (string.IsNullOrWhiteSpace(stav.Globalni("EETCZ\\URL")))
            chybi.Add("adresa služby EET");
        if (string.IsNullOrWhiteSpace(stav.Globalni("EETCZ\\IDJEDNOTKY")))
            chybi.Add("ID evidenční jednotky");

        return chybi;
    }

    /// <summary>
    /// Number series without a key are dropped, and a missing name becomes an empty string. Any
    /// other source, including receptury, gives an empty list that is still marked as successful.
    /// </summary>
    internal static VysledekSeznamu SeznamZ(StavConfigApp stav, ZdrojSeznamu zdroj)
        => zdroj switch
        {
            ZdrojSeznamu.TrasyPenez => new VysledekSeznamu(new List<PolozkaSeznamu>(stav.TrasyPenez.Select(Polozka)), true, null),
            ZdrojSeznamu.SkupinyZakazniku => new VysledekSeznamu(new List<PolozkaSeznamu>(stav.SkupinyZakazniku.Select(Polozka)), true, null),
            ZdrojSeznamu.CiselneRady => new VysledekSeznamu(new List<PolozkaSeznamu>(stav.Rady.Where(r => !string.IsNullOrWhiteSpace(r.Key)).Select(r => new PolozkaSeznamu(r.Key!, r.Name ?? ""))), true, null),
            _ => new VysledekSeznamu(Array.Empty<PolozkaSeznamu>(), true, null),
        };

    /// <summary>
    /// A missing name becomes an empty string, so list items always have a non-null name.
    /// </summary>
    private static PolozkaSeznamu Polozka(RadekSeznamu r) => new(r.Klic, r.Nazev ?? "");

    // ==================================================================
    // Zápis
    // ==================================================================
    //
    // Když plugin už běží, jeho stav se nemění a ukládá se jen nastavení. Výsledek
    // vyhodnotí `Zkontrolovat` čtenými daty.

    private async Task<VysledekZapisu> NahratPresFunkciAsync(
        StavConfigApp stav, PokladniCertifikat cert,
        NastaveniEet? nastaveni, IProgress<string>? postup, CancellationToken ct)
    {
        // The whole change goes into one input that is saved with a single call, in this order:
        // proposed series, then parameters, then plugin state.
        var zapis = new VstupConfigApp();

        // Navržené číselné řady založí funkce při uložení.
        var kliceRad = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The keys of the proposed series are collected first so that ParametryKZapisu can leave
        // them out of the plain parameters.
        foreach (var navrzena in nastaveni?.NoveRady ?? Array.Empty<NavrzenaRada>())
        {
            var klic = navrzena.Fiskalni ? KlicRadaFiskalni : KlicRadaNefiskalni;
            kliceRad.Add(klic);
            // Every proposed series gets the range and digit count of a series that CiselneRady
            // creates.
            zapis.CiselnaRada(klic, navrzena.Nazev, navrzena.Klic, null,
                CiselneRady.PrvniCislo, CiselneRady.PosledniCislo, CiselneRady.PocetMist, null);
            _db.Zapisnik.Info("číselné řady",
                $"při uložení vznikne {navrzena.Klic} ({navrzena.Nazev}) do {klic}");
        }

        postup?.Report("Skládám nastavení k uložení");
        // ParametryKZapisu is a lazy iterator that is only evaluated here. Every value goes to the
        // global set, because the parmid is null.
        foreach (var (klic, hodnota) in ParametryKZapisu(cert, nastaveni, kliceRad))
            zapis.Parametr(klic, hodnota, null);

        // An empty configuration is sent as null, so no plugin configuration is written.
        var konfigurace = KonfiguracePluginu.PolozkyPruvodce(nastaveni?.KonfiguracePluginu);

        // A missing plugin record counts as not running. A plugin that is not running gets true
        // and is switched on, while a running one gets null and keeps its current activation.
        var pluginBeziJizDriv = stav.Plugin?.Aktivni ?? false;
        zapis.Plugin(
            konfigurace.Count > 0 ? konfigurace : null,

            // Běžící plugin necháváme, jak je; jinak se zapne.
            pluginBeziJizDriv ? null : true);

        if (pluginBeziJizDriv)
            _db.Zapisnik.Info("plugin", "plugin už běží, jen ukládám nastavení");

        // The debug log uses JsonProProtokol, not the Json() text that is actually sent to the
        // save.
        _db.Zapisnik.Ladeni("configapp", "vstup: " + zapis.JsonProProtokol());

        postup?.Report("Ukládám nastavení EET");
        StavConfigApp po;
        try
        {
            po = await _funkce.UlozitAsync(zapis.Json(), "", ct);
        }
        catch (PostgresException ex)
        {
            _db.Zapisnik.Chyba("configapp", $"Save selhalo ({ex.Hint}): {ex.MessageText}", ex);
            var (titulek, preklad) = PrelozitChybuFunkce(ex);
            return new VysledekZapisu(false, titulek, preklad, null, null, false, null);
        }
        catch (InvalidOperationException ex)
        {
            _db.Zapisnik.Chyba("configapp", "vstup pro Save nedává smysl", ex);
            return new VysledekZapisu(false, ex.Message, "Nic se neuložilo – zavolejte prosím podporu.", null, null, false, null);
        }

        // The state returned by the save replaces the cache, so later reads on this connection see
        // it without another query.
        _stav = po;

        postup?.Report("Kontroluji, že se vše uložilo správně");
        return Zkontrolovat(stav, po, cert, nastaveni);
    }

    /// <summary>
    /// Parametry, které průvodce zapisuje do globální sady, kromě klíčů, do kterých zapisuje
    /// navržená číselná řada.
    /// </summary>
    internal static IEnumerable<(string Klic, string Hodnota)> ParametryKZapisu(
        PokladniCertifikat cert, NastaveniEet? nastaveni, IReadOnlySet<string> kliceRad)
    {
        // The certificate and private key are always written. EIC, URL and unit ID are written
        // only when they are not blank, and URL and unit ID are trimmed first, so "  a  " becomes
        // "a". The EIC is not trimmed.
        yield return ("EETCZ\\CERTIFIKAT", cert.CertifikatPem);
        yield return ("EETCZ\\PRIVATNIKLIC", cert.PrivatniKlicPem);
        if (!string.IsNullOrWhiteSpace(cert.Eic))
            yield return ("EETCZ\\EIC", cert.Eic);

        if (!string.IsNullOrWhiteSpace(nastaveni?.Url))
            yield return ("EETCZ\\URL", nastaveni.Url.Trim());

        if (!string.IsNullOrWhiteSpace(nastaveni?.IdJednotky))
            yield return ("EETCZ\\IDJEDNOTKY", nastaveni.IdJednotky.Trim());

        // Extra keys are expanded with PlnyKlic. URL and unit ID from Dalsi are skipped, so only
        // the dedicated fields set them, and series keys are skipped too. A null value is written
        // as an empty string.
        foreach (var (klic, hodnota) in nastaveni?.Dalsi ?? new Dictionary<string, string?>())
        {
            var plny = ParametryEet.PlnyKlic(klic);
            if (Stejne(plny, "EETCZ\\URL") || Stejne(plny, "EETCZ\\IDJEDNOTKY")
                || kliceRad.Contains(plny))
                continue;

            yield return (plny, hodnota ?? "");
        }
    }

    /// <summary>
    /// Vyhodnocuje jen to, co zapisujeme my.
    /// </summary>
    internal static VysledekZapisu Zkontrolovat(
        StavConfigApp pred, StavConfigApp po, PokladniCertifikat cert, NastaveniEet? nastaveni)
    {
        // Checks run in order and the first failure is returned. Each failure here sets the same
        // true flag, unlike the save errors in NahratPresFunkciAsync, which pass false.
        var dokument = po.Globalni("EETCZ\\CERTIFIKAT");
        if (string.IsNullOrWhiteSpace(dokument))
        {
            return new VysledekZapisu(
                false,
                "Certifikát se do databáze neuložil.",
                "Zkuste to prosím znovu. Pokud se to opakuje, zavolejte podporu.",
                null, null, true, null);
        }

        X509Certificate2 ulozeny;
        try
        {
            // Any exception while parsing the stored PEM counts as an unreadable certificate.
            ulozeny = X509Certificate2.CreateFromPem(dokument.AsSpan());
        }
        catch (Exception)
        {
            return new VysledekZapisu(
                false,
                "Certifikát uložený v databázi nejde přečíst zpátky jako certifikát.",
                "Zkuste to prosím znovu. Pokud se to opakuje, zavolejte podporu.",
                null, null, true, null);
        }

        // The thumbprint is compared without regard to case, so hex digits that differ only in
        // letter case still match.
        if (!string.Equals(ulozeny.Thumbprint, cert.Otisk, StringComparison.OrdinalIgnoreCase))
        {
            return new VysledekZapisu(
                false,
                "V databázi je jiný certifikát, než jsme zapsali.",
                "Zkuste to prosím znovu. Pokud se to opakuje, zavolejte podporu.",
                null, null, true, null);
        }

        var klic = po.SoukromyKlic;
        // A missing key row, or one that JeZadano does not treat as given, fails the check.
        if (klic is null || !JeZadano(klic))
        {
            return new VysledekZapisu(
                false,
                "Soukromý klíč se neuložil.",
                "Zkuste to prosím znovu.",
                null, null, true, null);
        }

        // Only an explicit false fails this check. A null value, meaning not reported, passes and
        // is carried into KlicRozsifrovatelny.
        if (klic.Rozsifrovatelny is false)
        {
            return new VysledekZapisu(
                false,
                "Soukromý klíč je uložený, ale Lanrivan ho neumí rozšifrovat.",
                "Takhle by se tržba neodeslala. Zavolejte prosím podporu – nastavení zůstalo uložené, ale použitelné není.",
                null, null, true, null);
        }

        var (zapsano, nezjisteno) = Porovnat(po, cert.Eic, nastaveni);

        // On success, overriding tills and still-missing values are taken from the post-save
        // state. They come back together with the serial number, expiry and simple subject name of
        // the stored certificate.
        return new VysledekZapisu(
            true,
            null,
            null,
            PrebijejiciZ(po),
            ChybejiciZ(po),
            false,
            new ZpetnaKontrola(
                ulozeny.SerialNumber,
                ulozeny.NotAfter,
                ulozeny.GetNameInfo(X509NameType.SimpleName, false),
                true,
                zapsano,
                nezjisteno) { KlicRozsifrovatelny = klic.Rozsifrovatelny });
    }

    /// <summary>
    /// Porovná, co jsme zapsali, s tím, co je po uložení v databázi. Navržené číselné řady
    /// se hlásí jen tehdy, když v databázi mají hodnotu.
    /// </summary>
    internal static (IReadOnlyList<string> Zapsano, IReadOnlyList<string> Nezjisteno) Porovnat(
        StavConfigApp po, string? eic, NastaveniEet? nastaveni)
    {
        // The expected values are built by the same rules as ParametryKZapisu, so only values that
        // were actually written are compared.
        var ocekavano = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(eic))
            ocekavano["EETCZ\\EIC"] = eic;
        if (!string.IsNullOrWhiteSpace(nastaveni?.Url))
            ocekavano["EETCZ\\URL"] = nastaveni.Url.Trim();
        if (!string.IsNullOrWhiteSpace(nastaveni?.IdJednotky))
            ocekavano["EETCZ\\IDJEDNOTKY"] = nastaveni.IdJednotky.Trim();

        var kliceRad = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var navrzena in nastaveni?.NoveRady ?? Array.Empty<NavrzenaRada>())
            kliceRad.Add(navrzena.Fiskalni ? KlicRadaFiskalni : KlicRadaNefiskalni);

        foreach (var (klic, hodnota) in nastaveni?.Dalsi ?? new Dictionary<string, string?>())
        {
            var plny = ParametryEet.PlnyKlic(klic);
            // Extra keys are compared as written, with null read as an empty string, matching the
            // write path. URL and unit ID from Dalsi are skipped, as the write path skips them.
            // Series keys are skipped here and reported separately below.
            if (!kliceRad.Contains(plny) && !Stejne(plny, "EETCZ\\URL") && !Stejne(plny, "EETCZ\\IDJEDNOTKY"))
                ocekavano[plny] = hodnota ?? "";
        }

        var zapsano = new List<string>();
        var nezjisteno = new List<string>();
        // Keys are sorted ordinally, so the report order does not depend on the order of the
        // dictionary.
        foreach (var (plnyKlic, zapsanaHodnota) in ocekavano.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            var skutecna = po.Globalni(plnyKlic);
            // The short name is the part after the last backslash, so EETCZ\URL is reported as
            // URL.
            var kratke = plnyKlic.Split('\\').Last();
            // A null stored value is compared as an empty string, so an extra key written as empty
            // matches a database value that is missing.
            if (string.Equals(skutecna ?? "", zapsanaHodnota ?? "", StringComparison.Ordinal))
                zapsano.Add(kratke + " = " + Zkratit(skutecna));
            else
                nezjisteno.Add($"{kratke}: zapsáno {Zkratit(zapsanaHodnota)}, v databázi {Zkratit(skutecna)}");
        }

        // Series values are reported only when they are not blank and are not shortened. A series
        // key with no value appears in neither list.
        foreach (var plnyKlic in kliceRad)
        {
            var hodnota = po.Globalni(plnyKlic);
            if (!string.IsNullOrWhiteSpace(hodnota))
                zapsano.Add(plnyKlic.Split('\\').Last() + " = " + hodnota);
        }

        return (zapsano, nezjisteno);
    }

    /// <summary>
    /// Formats a value for the report.
    /// </summary>
    private static string Zkratit(string? hodnota)
    {
        // Null is shown as the word for not set.
        if (hodnota is null)
            return "nenastaveno";

        // An empty string is shown as the word for empty.
        if (hodnota == "")
            return "prázdné";

        // Values longer than 40 characters are cut. For example, a 100-character PEM shows its
        // first 40 characters followed by an ellipsis.
        return hodnota.Length > 40 ? hodnota[..40] + "…" : hodnota;
    }

    /// <summary>
    /// Compares ordinally and ignores case. It is used for the full parameter keys.
    /// </summary>
    private static bool Stejne(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Clears overriding values in their own sets and then checks which overrides remain.
    /// </summary>
    private async Task<VysledekZapisu> SjednotitPresFunkciAsync(
        IEnumerable<PrebijejiciPokladna> pokladny, CancellationToken ct)
    {
        var volby = pokladny.ToList();
        // An empty selection succeeds without calling the function at all.
        if (volby.Count == 0)
        {
            return new VysledekZapisu(
                true,
                null, null, null, null, false, null);
        }

        var zapis = new VstupConfigApp();
        foreach (var p in volby)
        {
            // Each override is set to an empty string in the set given by its parmid, not in the
            // global set.
            zapis.Parametr(p.Parametr, "", p.Parmid);
        }

        // Only PostgresException is caught here. Any other exception propagates and leaves the
        // cache unchanged.
        try
        {
            // A successful save replaces the cached state, and that state is then checked for
            // leftover overrides.
            _stav = await _funkce.UlozitAsync(zapis.Json(), "", ct);
        }
        catch (PostgresException ex)
        {
            _db.Zapisnik.Chyba("configapp", $"sjednocení selhalo ({ex.Hint})", ex);
            var (titulek, detail) = PrelozitChybuFunkce(ex);
            return new VysledekZapisu(false, titulek, detail ?? "Nastavení pokladen zůstalo beze změny.", null, null, false, null);
        }

        // Overrides still reported after the save are returned to the caller. The count in the
        // message is the number of rows that PrebijejiciZ still returns.
        var nesjednocene = PrebijejiciZ(_stav);
        if (nesjednocene.Count == 0)
        {
            return new VysledekZapisu(
                true,
                null, null, null, null, false, null);
        }

        return new VysledekZapisu(
            false,
            $"U {nesjednocene.Count} pokladen se vlastní certifikát smazat nepodařilo.",
            "Zavolejte prosím podporu.",
            nesjednocene,
            null,
            false,
            null);
    }

    /// <summary>
    /// Přeloží chybu funkce podle jejího hintu na titulek a vysvětlení pro uživatele.
    /// </summary>
    internal static (string Titulek, string? Preklad) PrelozitChybuFunkce(PostgresException ex)
        => ex.Hint switch
        {
            "2100401" => (
                "Tento účet nemá oprávnění „Zobrazovat tržby neomezenou dobu zpět“.",
                "Bez něj EET 2.0 nastavit nejde. Přihlaste se prosím účtem, který ho má – typicky tím, kterým v Manažeru nastavujete ceny a uživatele."),

            "97032" => (
                "Jste připojení ke vzdálené databázi (RD).",
                "Nastavení EET se ukládá na konsolidované databázi (CD) a na " 
                    + "vzdálenou ho přenese replikace. Spusťte prosím průvodce proti konsolidované databázi."),

            "97035" => (
                "Plugin EET 2.0 je zapnutý a průvodce ho vypínat neumí.",
                "Nic se neuložilo – zavolejte prosím podporu."),

            "97033"
                or "97034"
                or "97036"
                or "97037"
                or "97038"
                or "97039"
                or "97040" => (
                "Databáze odmítla nastavení, které jí průvodce poslal: " + ex.MessageText,
                "Nic se neuložilo. Tohle je chyba průvodce, ne vaše – zavolejte prosím podporu."),

            _ => (
                ex.MessageText,
                "Nic se neuložilo, databáze zůstala beze změny."),
        };
}
