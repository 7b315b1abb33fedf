/*
 * Runs a paged settings wizard: it loads the parameter catalogue and the current database values,
 * builds the pages, lets the user move through them with validation, and on save hands the
 * collected changes to a listener. NacistAsync opens a connection to the first operation, reads
 * values and lists, then posts Vykreslit to the UI thread. Vykreslit builds every page in a fixed
 * order: required fields, a crossroads page, one page per remaining group, an optional plugin page
 * and a summary. Each field control is appended to _pole in creation order, and each page holds
 * its own slice of that list. The connection stays in _spojeni until Odeslat or Back on the first
 * page calls Zavrit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using EetCertifikat.Core.Certifikat;
using EetCertifikat.Core.Databaze;
using EetCertifikat.Core.Nastaveni;
using EetCertifikat.Core.Prostredi;
using EetCertifikat.Core.Zpravy;

namespace EetCertifikat.App.Kroky;

/// <summary>
/// Krok průvodce s nastavením EET. Stránky se prolistují postupně a změny se předají k zápisu až z poslední
/// stránky. Stránky vycházejí z katalogu parametrů a z toho, co databáze zná.
/// </summary>
public partial class KrokNastaveni : UserControl
{
    /// <summary>
    /// Log sink used for info, warning and error entries throughout the wizard.
    /// </summary>
    private readonly Zapisnik _zapisnik;
    /// <summary>
    /// Operations being configured. Loading reads only the first one, while the unit-ID boxes and
    /// the summary cover each of them.
    /// </summary>
    private readonly IReadOnlyList<Provoz> _provozy;
    /// <summary>
    /// Certificate whose EIC and test/production flag drive URL preselection, the EIC row and the
    /// certificate-backed fields.
    /// </summary>
    private readonly PokladniCertifikat _cert;
    /// <summary>
    /// Factory that opens a connection for an operation. NacistAsync calls it once, for the first
    /// operation only.
    /// </summary>
    private readonly Func<Provoz, Task<IProvozSpojeni>> _otevrit;
    /// <summary>
    /// Every editable field in creation order, across all pages. StrankaPoli slices it with
    /// GetRange, and PropojitZavislosti, Shrnuti and Odeslat iterate it.
    /// </summary>
    private readonly List<PoleParametru> _pole = [];
    /// <summary>
    /// Unit-ID text boxes keyed by the operation's Sekce. IdJednotky fills it; validation, the
    /// summary and saving read it back.
    /// </summary>
    private readonly Dictionary<string, TextBox> _idJednotky = [];
    /// <summary>
    /// Values as read from the database, before URL preselection. The initial dictionary ignores
    /// case, and NacistAsync replaces it with the read result. Odeslat uses it as the base of the
    /// effective settings.
    /// </summary>
    private IReadOnlyDictionary<string, string> _puvodni = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Number series already in the database. Together with _noveRady they are passed to
    /// CiselneRady.Navrhnout so a proposed key does not collide.
    /// </summary>
    private IReadOnlyList<PolozkaSeznamu> _existujiciRady = [];
    /// <summary>
    /// Series proposed during this session. They are created only at save, and only if a series
    /// field still has their key selected.
    /// </summary>
    private readonly List<NavrzenaRada> _noveRady = [];
    /// <summary>
    /// Plugin settings. When null, no plugin page, crossroads entry, summary section or plugin
    /// configuration is produced.
    /// </summary>
    private PluginNastaveni? _plugin;
    /// <summary>
    /// Open connection, set by NacistAsync and cleared by Zavrit.
    /// </summary>
    private IProvozSpojeni? _spojeni;
    /// <summary>
    /// Whether the user may create number series. When false, Radek adds no new-series button.
    /// </summary>
    private bool _smiZakladatRady;
    private string _kontext = "";
    /// <summary>
    /// Pages in display order. They are filled once by Vykreslit and indexed by _nastrance.
    /// </summary>
    private readonly List<Stranka> _stranky = [];
    /// <summary>
    /// Index of the page currently shown, always clamped by Zobrazit to the valid range.
    /// </summary>
    private int _nastrance;
    /// <summary>
    /// Set by Preskocit. While true, supplementary pages are left out of the summary, the change
    /// count and the written changes. Dozadu clears it when leaving the summary.
    /// </summary>
    private bool _preskoceno;

    /// <summary>
    /// Raised once from Odeslat, after every page validates and the plugin configuration builds,
    /// with the changes and the effective settings.
    /// </summary>
    public event Action<NastaveniKZapisu>? Pokracovat;
    /// <summary>
    /// Raised when Back is pressed on the first page, after the connection has been released.
    /// </summary>
    public event Action? Zpet;

    /// <summary>Pro návrhář — bez databáze.</summary>
    public KrokNastaveni() : this(Zapisnik.DoPameti(), Array.Empty<Provoz>(), null!, _ => throw new NotSupportedException()) { }

    /// <summary>
    /// Stores the dependencies, wires the four buttons, builds the header context line and starts
    /// loading without awaiting it. NacistAsync catches its own exceptions and reports them through
    /// Selhalo.
    /// </summary>
    public KrokNastaveni(Zapisnik zapisnik, IReadOnlyList<Provoz> provozy, PokladniCertifikat cert,
                         Func<Provoz, Task<IProvozSpojeni>> otevrit)
    {
        _zapisnik = zapisnik;
        _provozy = provozy;
        _cert = cert;
        _otevrit = otevrit;
        InitializeComponent();
        TlacitkoZapsat.Click += (_, _) => Odeslat();
        TlacitkoDale.Click += (_, _) => Dopredu();
        TlacitkoZpet.Click += (_, _) => Dozadu();
        TlacitkoPreskocit.Click += (_, _) => Preskocit();
        // The header shows the operation's name when there is exactly one, otherwise the count.
        // For example, three operations give "3 provozů · poplatník …".
        _kontext = provozy.Count == 1
            ? $"Provoz {provozy[0].Nazev} · poplatník {cert?.Eic}"
            : $"{provozy.Count} provozů · poplatník {cert?.Eic}";
        // Fire-and-forget. The constructor returns before any data is loaded, so the loading frame
        // stays visible until Vykreslit or Selhalo runs.
        _ = NacistAsync();
    }

    private async Task NacistAsync()
    {
        try
        {
            // The catalogue is loaded first, so a catalogue error is reported before any
            // connection is opened.
            var katalog = KatalogParametru.Nacist();
            _zapisnik.Info("nastavení", $"katalog z {katalog.Puvod}, {katalog.Polozky.Count} parametrů");

            // Values, lists, permissions and plugin config all come from the first operation's
            // database, and they apply to every operation in the list.
            var provoz = _provozy[0];
            var spojeni = await _otevrit(provoz);
            _spojeni = spojeni;

            // databáze nemusí některé parametry znát: takové průvodce vůbec nenabídne
            if (await spojeni.ZnameKliceAsync() is { } znamy)
            {
                // Omezit splits the catalogue into the parameters this database knows and the
                // skipped keys. Only the first part is used from here on.
                var (omezeny, vynechane) = katalog.Omezit(znamy);
                if (vynechane.Count > 0)
                    _zapisnik.Info("nastavení", "tahle databáze nezná a nenabízím: " + string.Join(", ", vynechane));
                katalog = omezeny;
            }

            // Reads the current value of every remaining catalogue key in a single call.
            var hodnoty = await spojeni.PrecistVsechnyAsync(katalog.Polozky.Select(p => p.Klic2));
            // The pre-preselection values are kept separately. Radek passes both the shown value
            // and this original to PoleParametru.Vytvorit, so a preselected URL can differ from
            // what is stored.
            _puvodni = hodnoty;
            hodnoty = PredvybratAdresu(hodnoty, _cert.Neprodukcni, _zapisnik);

            // každý seznam (číselné řady…) se čte jen jednou,
            // i když ho používá několik polí
            var seznamy = new Dictionary<ZdrojSeznamu, VysledekSeznamu>();
            // Distinct, so a list source used by several fields is loaded once; ZdrojSeznamu.Zadny
            // means the field has no list and is skipped.
            foreach (var zdroj in katalog.Polozky.Select(p => p.Zdroj).Distinct())
                if (zdroj != ZdrojSeznamu.Zadny)
                    seznamy[zdroj] = await spojeni.NacistSeznamAsync(zdroj);

            // Only the number-series list is kept for later. The other lists are used only while
            // the fields are built.
            if (seznamy.TryGetValue(ZdrojSeznamu.CiselneRady, out var rady))
                _existujiciRady = rady.Polozky;

            // Parses the plugin configuration stored on the first operation. A missing EET state
            // passes null to Nacist.
            _plugin = PluginNastaveni.Nacist(provoz.StavEet?.KonfiguracePluginu, _zapisnik);

            // Asked before rendering because Radek decides per field whether to attach the
            // new-series button.
            _smiZakladatRady = await spojeni.SmiZakladatRadyAsync();
            if (!_smiZakladatRady)
                _zapisnik.Info("číselné řady", "uživatel je zakládat nesmí, tlačítko nenabízím");

            // Rendering creates controls, so it is posted to the UI thread with the catalogue as
            // narrowed above and the preselected values.
            Dispatcher.UIThread.Post(() => Vykreslit(katalog, hodnoty, seznamy));
        }
        catch (KatalogException e)
        {
            // Catalogue errors are shown as their own message plus the optional hint, without
            // logging the exception.
            Selhalo(e.Message + (e.CoSTim is { } co ? " " + co : ""));
        }
        catch (Exception e)
        {
            // Any other failure, including connection or read errors, is logged with the exception
            // and shown in the loading text.
            _zapisnik.Chyba("nastavení", "Načtení nastavení selhalo", e);
            Selhalo("Současné nastavení se nepodařilo načíst. " + e.Message);
        }
    }

    /// <summary>
    /// Když adresa služby v databázi chybí nebo patří opačnému prostředí, předvybere adresu podle certifikátu.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> PredvybratAdresu(IReadOnlyDictionary<string, string> hodnoty,
                                                                         bool zkusebniCertifikat, Zapisnik zapisnik)
    {
        // Production and test service addresses. The certificate's test flag decides which of them
        // is correct and which is the opposite.
        const string ostra = "https://trzbyeet.gov.cz/eet/services/EETServiceSOAP/v4";
        const string zkusebni = "https://pg.trzbyeet.gov.cz/eet/services/EETServiceSOAP/v4";
        var spravna = zkusebniCertifikat ? zkusebni : ostra;
        var opacna = zkusebniCertifikat ? ostra : zkusebni;

        // A missing key or a whitespace-only value both end up null or empty after Trim, which
        // counts as missing.
        var ulozena = hodnoty.GetValueOrDefault("URL")?.Trim();
        var chybi = string.IsNullOrEmpty(ulozena);
        // The comparison ignores case on the trimmed value. For example, a test certificate with
        // the production address stored counts as the opposite environment and is replaced.
        var opacneProstredi = string.Equals(ulozena, opacna, StringComparison.OrdinalIgnoreCase);
        // Any other non-empty address, including a custom one, is kept unchanged and the input
        // dictionary is returned as is.
        if (!chybi && !opacneProstredi)
            return hodnoty;

        zapisnik.Info("nastavení", "adresa služby předvybrána podle certifikátu (" + (zkusebniCertifikat ? "zkušební" : "ostrý") + ")"
                                   + (opacneProstredi ? "; v databázi je adresa opačného prostředí" : ""));
        // Returns a copy with URL overwritten, so the caller's dictionary is not modified.
        return new Dictionary<string, string>(hodnoty) { ["URL"] = spravna };
    }

    // ——— vykreslení ———

    private void Vykreslit(KatalogParametru katalog, IReadOnlyDictionary<string, string> hodnoty,
                           IReadOnlyDictionary<ZdrojSeznamu, VysledekSeznamu> seznamy)
    {
        // Hides the loading frame now that data is available.
        RamNacitani.IsVisible = false;

        // The first page holds the startup parameters. It validates unit IDs only when the
        // catalogue's startup set contains the IDJEDNOTKY key.
        _stranky.Add(StrankaPoli("Nutné pro rozběh",
            _provozy.Count == 1
                ? "Bez těchto údajů se tržby odesílat nedají."
                : "Bez těchto údajů se tržby odesílat nedají. Nastavení platí pro všechny provozy; ID evidenční jednotky se zadává pro každý zvlášť.",
            katalog.Spousteci, hodnoty, seznamy, maIdJednotky: katalog.Spousteci.Any(p => p.Klic2 == "IDJEDNOTKY")));

        // The crossroads page has no fields, so StrankaSedi always passes it. Its flag shows the
        // Skip button and renames Next.
        _stranky.Add(new Stranka("Doplňující nastavení", null, Rozcestnik(katalog), [], JeRozcestnik: true));

        // Each remaining group gets its own page, marked as supplementary so skipping can exclude
        // it.
        foreach (var skupina in katalog.SkupinyOstatnich)
            _stranky.Add(StrankaPoli(skupina.Nazev, skupina.Popis, skupina.Polozky, hodnoty, seznamy,
                                     potvrzeni: skupina.Potvrzeni) with { JeDoplnujici = true });

        if (_plugin is not null)
        {
            var obsah = new StackPanel { Spacing = 14 };
            foreach (var prvek in _plugin.Prvky())
                obsah.Children.Add(prvek);
            _stranky.Add(new Stranka("Nastavení pluginu EET 2.0", "Chování samotného pluginu při odesílání.",
                                     obsah, [], JeDoplnujici: true));
        }

        // The summary has no stored content. Zobrazit builds it fresh on every visit.
        _stranky.Add(new Stranka("Shrnutí", "Projděte prosím, co se uloží. Zpět se dá vrátit kdykoli.",
                                 null, [], JeShrnuti: true));

        // Dependencies are wired after every page exists, so a parent field may sit on any page.
        // For example, with two groups and a plugin there are 1+1+2+1+1 = 6 pages.
        PropojitZavislosti();
        ObsahStranky.IsVisible = true;
        PruhPostupu.IsVisible = true;
        PruhPostupu.Maximum = _stranky.Count;
        Zobrazit(0);
    }

    private Stranka StrankaPoli(string nadpis, string? popis, IEnumerable<DefiniceParametru> polozky,
                                IReadOnlyDictionary<string, string> hodnoty,
                                IReadOnlyDictionary<ZdrojSeznamu, VysledekSeznamu> seznamy,
                                bool maIdJednotky = false, Potvrzeni? potvrzeni = null)
    {
        // Remembers where this page's fields start in _pole. For example, if five fields already
        // exist and this page adds three, both slices below are GetRange(5, 3).
        var od = _pole.Count;
        var obsah = new StackPanel { Spacing = 18 };
        foreach (var definice in polozky)
            obsah.Children.Add(Radek(definice, hodnoty, seznamy));
        // potvrzení patří nad pole, která povoluje
        if (potvrzeni is not null)
            obsah.Children.Insert(0, Branka(potvrzeni, hodnoty, _pole.GetRange(od, _pole.Count - od)));
        obsah.Children.Add(new TextBlock
        {
            Text = "Co necháte nenastavené, zůstane v databázi tak, jak to je.",
            FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        // The page stores its own slice of _pole, which validation, the summary and JeNaDoplnujici
        // use.
        return new Stranka(nadpis, popis, obsah, _pole.GetRange(od, _pole.Count - od), maIdJednotky);
    }

    private Control Branka(Potvrzeni potvrzeni, IReadOnlyDictionary<string, string> hodnoty,
                           IReadOnlyList<PoleParametru> pole)
    {
        // The box starts checked only when the deciding parameter's trimmed value is exactly "1".
        // Any other value, or a missing one, leaves it unchecked.
        var rozhoduje = hodnoty.GetValueOrDefault(potvrzeni.Klic2Rozhoduje)?.Trim() == "1";
        var zaskrtavatko = new CheckBox { Content = potvrzeni.Otazka, IsChecked = rozhoduje };
        // Enables or disables every field in the slice together. Disabled fields get an
        // explanation that they are set only after confirming.
        void Podle()
        {
            var povoleno = zaskrtavatko.IsChecked == true;
            foreach (var p in pole) p.Povolit(povoleno, povoleno ? null : "Nastaví se až po potvrzení výš.");
        }
        // Applied once for the initial state before subscribing, so unchecked pages start with
        // their fields disabled.
        Podle();
        zaskrtavatko.IsCheckedChanged += (_, _) => Podle();

        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(zaskrtavatko);
        panel.Children.Add(new TextBlock
        {
            Text = potvrzeni.Vysvetleni, FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        return panel;
    }

    /// <summary>Rozcestník po povinné části: vyjmenuje doplňující oblasti a nabídne jejich přeskočení.</summary>
    private Control Rozcestnik(KatalogParametru katalog)
    {
        // Content of the crossroads page: an intro, a bullet per supplementary area and a note
        // that skipped values stay unchanged.
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = "Povinná část je hotová. Zbytek nastavení většina provozů nemění.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        var oblasti = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(0, 4) };
        foreach (var skupina in katalog.SkupinyOstatnich)
            oblasti.Children.Add(new TextBlock
            {
                Text = "• " + skupina.Nazev, FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")),
            });
        // The plugin bullet appears only when a plugin page was added, matching the page list
        // built in Vykreslit.
        if (_plugin is not null)
            oblasti.Children.Add(new TextBlock
            {
                Text = "• Nastavení pluginu EET 2.0", FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")),
            });
        panel.Children.Add(oblasti);
        panel.Children.Add(new TextBlock
        {
            Text = "Když je přeskočíte, zůstanou tyhle hodnoty v databázi přesně tak, jak jsou teď — "
                 + "nic se u nich nepřepíše. Vrátit se k nim jde kdykoli dalším spuštěním průvodce.",
            FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        return panel;
    }

    /// <summary>
    /// Marks the supplementary pages as skipped and jumps straight to the summary, which is always
    /// the last page.
    /// </summary>
    private void Preskocit()
    {
        _preskoceno = true;
        _zapisnik.Info("nastavení", "doplňující nastavení uživatel přeskočil");
        Zobrazit(_stranky.Count - 1);
    }

    // ——— listování ———

    private void Zobrazit(int index)
    {
        // Clamps the index. For example, with six pages an index of 7 shows page 5 and -1 shows
        // page 0.
        _nastrance = Math.Clamp(index, 0, _stranky.Count - 1);
        var stranka = _stranky[_nastrance];
        // Any earlier error is hidden on every page change. Odeslat relies on this and re-reports
        // its error after calling Zobrazit.
        TextChyby.IsVisible = false;

        TextKroku.Text = $"Krok {_nastrance + 1} z {_stranky.Count} · {_kontext}";
        TextNadpisStranky.Text = stranka.Nadpis;
        TextPopisStranky.Text = stranka.Popis ?? "";
        TextPopisStranky.IsVisible = !string.IsNullOrWhiteSpace(stranka.Popis);
        PruhPostupu.Value = _nastrance + 1;

        ObsahStranky.Children.Clear();
        // The summary is rebuilt on each visit so it reflects the current field values. Other
        // pages reuse their stored content control.
        ObsahStranky.Children.Add(stranka.JeShrnuti ? Shrnuti() : stranka.Obsah!);

        // On the last page Next is hidden and Save is shown. Skip is shown only on the crossroads
        // page.
        var posledni = _nastrance == _stranky.Count - 1;
        TlacitkoZpet.IsVisible = true;
        TlacitkoDale.IsVisible = !posledni;
        TlacitkoDale.IsEnabled = true;
        TlacitkoDale.Content = stranka.JeRozcestnik ? "Projít doplňující nastavení" : "Dále";
        TlacitkoPreskocit.IsVisible = stranka.JeRozcestnik;
        TlacitkoZapsat.IsVisible = posledni;
        Rolovani.ScrollToHome();
    }

    private void Dopredu()
    {
        // Next moves on only when the current page validates. Otherwise StrankaSedi leaves its
        // error visible.
        if (!StrankaSedi(_stranky[_nastrance])) return;
        Zobrazit(_nastrance + 1);
    }

    private void Dozadu()
    {
        // On the first page Back leaves the wizard. The connection is released before Zpet is
        // raised.
        if (_nastrance == 0)
        {
            Zavrit();
            Zpet?.Invoke();
        }
        // ze shrnutí po přeskočení se vrací na rozcestník, ne na poslední přeskočenou stránku
        else if (_preskoceno && _stranky[_nastrance].JeShrnuti)
        {
            _preskoceno = false;
            // After a skip, Back from the summary returns to the crossroads page and clears the
            // skip, so the supplementary pages count again.
            Zobrazit(_stranky.FindIndex(s => s.JeRozcestnik));
        }
        else Zobrazit(_nastrance - 1);
    }

    /// <summary>Jestli text na téhle stránce dává smysl. Při neúspěchu ukazuje chybu a na stránku zůstane.</summary>
    private bool StrankaSedi(Stranka stranka)
    {
        // Returns true only when the unit IDs (on the page that carries them) and every field on
        // the page are valid. The first problem found is reported.
        TextChyby.IsVisible = false;

        // Unit-ID checks run only on the page flagged MaIdJednotky, which is the first page when
        // the catalogue includes IDJEDNOTKY.
        if (stranka.MaIdJednotky && ChybaIdJednotek() is { } chyba)
        {
            Nahlasit(chyba);
            return false;
        }
        // Reports the first non-null field error, in the page's field order.
        if (stranka.Pole.Select(p => p.Chyba).FirstOrDefault(c => c is not null) is { } pripominka)
        {
            Nahlasit(pripominka);
            return false;
        }
        return true;
    }

    // ——— souhrn ———

    private Control Shrnuti()
    {
        // Builds the summary: certificate and unit IDs, one section per page with fields, plugin
        // values, a skip note and the number of changes.
        var panel = new StackPanel { Spacing = 14 };

        var provozni = new StackPanel { Spacing = 4 };
        // EIC and unit IDs are never marked as changed. With several operations, each unit-ID row
        // carries the operation's name.
        provozni.Children.Add(Radka("Poplatník (EIC)", _cert.Eic ?? "—", false));
        foreach (var p in _provozy)
            provozni.Children.Add(Radka(_provozy.Count == 1 ? "ID evidenční jednotky" : "ID jednotky – " + p.Nazev,
                                        Vyplneno(_idJednotky.GetValueOrDefault(p.Sekce)?.Text), false));
        panel.Children.Add(Oddil("Certifikát a jednotka", provozni));

        // Pages without fields (crossroads, plugin, summary) are left out, and supplementary pages
        // are left out after a skip.
        foreach (var stranka in _stranky.Where(s => s.Pole.Count > 0 && !(_preskoceno && s.JeDoplnujici)))
        {
            var radky = new StackPanel { Spacing = 4 };
            foreach (var pole in stranka.Pole)
                radky.Children.Add(Radka(pole.Definice.Nazev, pole.Zobrazeno, pole.Zmeneno));
            panel.Children.Add(Oddil(stranka.Nadpis, radky));
        }

        if (_plugin is not null)
        {
            var radky = new StackPanel { Spacing = 4 };
            foreach (var (nazev, hodnota) in _plugin.Prehled())
                radky.Children.Add(Radka(nazev, hodnota, false));
            // The plugin section is added only when Prehled yields at least one row.
            if (radky.Children.Count > 0)
                panel.Children.Add(Oddil("Nastavení pluginu EET 2.0", radky));
        }

        if (_preskoceno)
            panel.Children.Add(Oddil("Doplňující nastavení",
                new TextBlock
                {
                    Text = "Přeskočeno: " + string.Join(", ", _stranky.Where(s => s.JeDoplnujici).Select(s => s.Nadpis))
                         + ". Tyhle hodnoty zůstanou v databázi beze změny.",
                    FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                }));

        // Counts changed fields outside skipped pages, the same filter Odeslat applies when
        // collecting changes.
        var zmen = _pole.Count(p => (!_preskoceno || !JeNaDoplnujici(p)) && p.Zmeneno);
        panel.Children.Add(new TextBlock
        {
            Text = zmen == 0
                ? "U parametrů se nic nemění; uloží se certifikát, EIC a ID evidenční jednotky."
                : $"Zeleně vyznačené položky se v databázi změní ({zmen}). "
                  + "Zbytek zůstane, jak je.",
            Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")), TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12,
        });
        return panel;
    }

    /// <summary>
    /// A field is supplementary when any page flagged JeDoplnujici holds it in its slice.
    /// Membership is checked by scanning every page.
    /// </summary>
    private bool JeNaDoplnujici(PoleParametru pole) =>
        _stranky.Any(s => s.JeDoplnujici && s.Pole.Contains(pole));

    /// <summary>
    /// Blank or whitespace-only values are shown as a placeholder. Other values are shown trimmed.
    /// </summary>
    private static string Vyplneno(string? hodnota) =>
        string.IsNullOrWhiteSpace(hodnota) ? "— nevyplněno —" : hodnota.Trim();

    private static Control Radka(string nazev, string hodnota, bool zmena)
    {
        // Label and value sit in two columns sized 2:3.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,3*"), ColumnSpacing = 12 };
        grid.Children.Add(new TextBlock
        {
            Text = nazev, FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        var vpravo = new TextBlock
        {
            Text = hodnota, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontWeight = zmena ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal,
        };
        if (zmena) vpravo.Foreground = new SolidColorBrush(Color.Parse("#1b6b34"));
        Grid.SetColumn(vpravo, 1);
        grid.Children.Add(vpravo);
        return grid;
    }

    private static Control Oddil(string nadpis, Control obsah)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = nadpis, FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 14 });
        panel.Children.Add(obsah);
        return new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#d7dce3")), BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(8), Padding = new Avalonia.Thickness(14),
            Child = panel,
        };
    }

    private Control Ramecek(SkupinaParametru skupina, IReadOnlyDictionary<string, string> hodnoty,
                            IReadOnlyDictionary<ZdrojSeznamu, VysledekSeznamu> seznamy)
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = skupina.Nazev, FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 14,
        });
        if (skupina.Popis.Length > 0)
            panel.Children.Add(new TextBlock
            {
                Text = skupina.Popis, FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, -6, 0, 0),
            });

        foreach (var definice in skupina.Polozky)
            panel.Children.Add(Radek(definice, hodnoty, seznamy));

        return new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#d7dce3")), BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(8), Padding = new Avalonia.Thickness(14),
            Child = panel,
        };
    }

    private void PropojitZavislosti()
    {
        // Links each field that has a dependency to its parent field, found by key with case
        // ignored. When no such field was created, the dependent field stays as it is.
        foreach (var pole in _pole)
        {
            var zavislost = pole.Definice.Zavislost;
            if (zavislost is null) continue;
            var rodic = _pole.FirstOrDefault(p => string.Equals(p.Polozka, zavislost.Klic2Rodice, StringComparison.OrdinalIgnoreCase));
            if (rodic is null) continue;
            void Prepocitat()
            {
                // The dependency is re-evaluated on every change of the parent's value. When it is
                // not met, its explanation is shown on the dependent field.
                var povoleno = zavislost.Splnena(rodic.Hodnota);
                pole.Povolit(povoleno, povoleno ? null : zavislost.Vysvetleni);
            }
            rodic.PoZmene += Prepocitat;
            // Evaluated once at once so the initial enabled state matches the loaded values.
            Prepocitat();
        }
    }

    /// <summary>
    /// Klíč budoucí číselné řady. Založí se až při Uložit — kdo jen přelistuje průvodce dozadu a dál, číselnou řadu nezaloží.
    /// </summary>
    private Control TlacitkoNoveRady(DefiniceParametru definice, PoleParametru pole)
    {
        // Whether this field holds the fiscal or the non-fiscal series decides which kind of
        // series is proposed.
        var fiskalni = definice.Klic2.Equals("IDENTCISELRADAFISKALUCTY", StringComparison.OrdinalIgnoreCase);
        var tlacitko = new Button { Content = "Založit novou číselnou řadu", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        var vysledek = new TextBlock { FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };

        // řada tohoto druhu už je navržená — druhá se nenabízí
        var navrzena = _noveRady.FirstOrDefault(r => r.Fiskalni == fiskalni);
        if (navrzena is not null)
        {
            tlacitko.IsEnabled = false;
            vysledek.IsVisible = true;
            vysledek.Foreground = new SolidColorBrush(Color.Parse("#1b6b34"));
            vysledek.Text = $"Řada {navrzena.Nazev} ({navrzena.Klic}) se založí při uložení nastavení.";
        }

        tlacitko.Click += (_, _) =>
        {
            vysledek.IsVisible = true;
            // The proposal must avoid both existing series and series already proposed in this
            // session. A null result means no free key was found.
            var dal = CiselneRady.Navrhnout(fiskalni,
                _existujiciRady.Concat(_noveRady.Select(r => r.Polozka)));
            if (dal is null)
            {
                vysledek.Foreground = new SolidColorBrush(Color.Parse("#b3261e"));
                vysledek.Text = "Nepodařilo se najít volný klíč pro novou číselnou řadu. "
                              + "Vyberte prosím některou z existujících, nebo zavolejte podporu.";
                return;
            }
            // After a successful proposal the button is disabled, so each button proposes at most
            // once.
            tlacitko.IsEnabled = false;
            _noveRady.Add(dal);
            _zapisnik.Info("číselné řady", $"při uložení se založí {dal.Klic} ({dal.Nazev})");

            // The new series is added as an option to every number-series field, and is selected
            // only in the field whose button was pressed.
            foreach (var p in _pole.Where(p => p.Definice.Zdroj == ZdrojSeznamu.CiselneRady))
                p.Pridat(dal.Polozka, p == pole);

            vysledek.Foreground = new SolidColorBrush(Color.Parse("#1b6b34"));
            vysledek.Text = $"Řada {dal.Nazev} ({dal.Klic}) je vybraná a založí se "
                          + "při uložení nastavení. Kdyby klíč mezitím někdo zabral, dostane číslo navíc"
                          + " – skutečný tvar uvidíte na konci.";
        };

        var panel = new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        panel.Children.Add(tlacitko);
        panel.Children.Add(vysledek);
        return panel;
    }

    // ——— jednotlivé druhy polí ———

    private Control Radek(DefiniceParametru definice, IReadOnlyDictionary<string, string> hodnoty,
                          IReadOnlyDictionary<ZdrojSeznamu, VysledekSeznamu> seznamy)
    {
        // Certificate and secret parameters are not editable. They show a note that the value
        // comes from the loaded certificate.
        if (definice.Typ is TypHodnoty.Certifikat or TypHodnoty.Tajemstvi)
            return ZCertifikatu(definice, hodnoty);

        if (definice.Klic2 == "EIC")
            // EIC se bere z načteného certifikátu, ne z databáze
            return Prehled("EIC poplatníka", _cert.Eic, "Z načteného certifikátu.");

        if (definice.Klic2 == "IDJEDNOTKY")
            // číslo z portálu MOJE daně, do certifikátu se nedostane; na víc provozech je každé své — zvlášť
            return IdJednotky(definice, hodnoty);

        // A field with no list, or whose list was not loaded, gets a null list.
        seznamy.TryGetValue(definice.Zdroj, out var seznam);
        var pole = PoleParametru.Vytvorit(definice, hodnoty.GetValueOrDefault(definice.Klic2), seznam,
                                          _puvodni.GetValueOrDefault(definice.Klic2));
        // Only fields created here enter _pole. EIC, unit-ID and certificate rows are not
        // parameter fields and are never counted as changes.
        _pole.Add(pole);
        // The new-series button is attached only to number-series fields, and only when the user
        // may create series.
        if (definice.Zdroj == ZdrojSeznamu.CiselneRady && _smiZakladatRady)
            pole.Doplnit(TlacitkoNoveRady(definice, pole));
        return pole.Prvek;
    }

    private Control ZCertifikatu(DefiniceParametru definice, IReadOnlyDictionary<string, string> hodnoty)
    {
        // The note wording depends on the parameter type and on whether a non-blank value is
        // already stored.
        var vDatabazi = !string.IsNullOrWhiteSpace(hodnoty.GetValueOrDefault(definice.Klic2));
        var pozn = definice.Typ == TypHodnoty.Certifikat
            ? (vDatabazi ? "Uložený; nahrazen klíčem z načteného certifikátu." : "Bude uložen z načteného certifikátu.")
            : (vDatabazi ? "Nahrazen certifikátem, který jste načetl." : "Bude uložen z načteného certifikátu.");
        return Prehled(definice.Nazev, "z certifikátu", pozn);
    }

    private Control IdJednotky(DefiniceParametru definice, IReadOnlyDictionary<string, string> hodnoty)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock
        {
            Text = definice.Nazev, FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 13,
        });

        foreach (var p in _provozy)
        {
            // A unit ID stored on the operation takes precedence. Otherwise the database value is
            // prefilled only with a single operation; with several, each box starts empty.
            var box = new TextBox
            {
                // přednost má číslo uložené u provozu; z databáze se předvyplní jen při jediném provozu
                Text = p.IdJednotky ?? (_provozy.Count == 1 ? hodnoty.GetValueOrDefault("IDJEDNOTKY") ?? "" : ""),
                Watermark = "číslo z portálu MOJE daně",
            };
            // Boxes are keyed by Sekce, so validation and saving can look them up per operation.
            _idJednotky[p.Sekce] = box;
            // na víc provozech nese každé pole název svého provozu
            if (_provozy.Count > 1)
                panel.Children.Add(new TextBlock
                {
                    Text = p.Nazev, FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")), Margin = new Avalonia.Thickness(0, 4, 0, 0),
                });
            panel.Children.Add(box);
        }

        panel.Children.Add(new TextBlock
        {
            Text = "Číslo přidělil portál MOJE daně při založení evidenční jednotky. Není součástí certifikátu, "
                 + "takže ho průvodce nezjistí sám.",
            FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        return panel;
    }

    private static Control Prehled(string nazev, string hodnota, string poznamka)
    {
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(new TextBlock { Text = nazev, FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 13 });
        panel.Children.Add(new SelectableTextBlock { Text = hodnota });
        panel.Children.Add(new TextBlock
        {
            Text = poznamka, FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        return panel;
    }

    // ——— ukládání ———

    /// <summary>První nalezená chyba ID jednotky — kontroluje se při listování i při odesílání.</summary>
    private string? ChybaIdJednotek()
    {
        // Format errors are checked before missing ones. For example, "12a" is reported even when
        // another box is empty.
        var spatne = _provozy.Where(p =>
        {
            var text = _idJednotky.GetValueOrDefault(p.Sekce)?.Text;
            // A non-blank value must consist of digits only after trimming. For example, " 123 "
            // passes and "12 3" fails.
            return text is not null && text.Trim().Length > 0 && !Regex.IsMatch(text.Trim(), @"^\d+$");
        }).ToList();
        if (spatne.Count > 0)
            return "ID evidenční jednotky je číslo z portálu MOJE daně, jen číslice. Opravte prosím u: "
                 + string.Join(", ", spatne.Select(p => p.Nazev));

        // With three operations and two empty boxes, the message names those two. With all three
        // empty, a single general prompt is shown.
        var prazd = _provozy.Where(p => string.IsNullOrWhiteSpace(_idJednotky.GetValueOrDefault(p.Sekce)?.Text)).ToList();
        if (prazd.Count > 0)
            return prazd.Count == _provozy.Count
                ? "Vyplňte prosím ID evidenční jednotky."
                : "Chybí ID evidenční jednotky u: " + string.Join(", ", prazd.Select(p => p.Nazev));

        return null;
    }

    /// <summary>
    /// Validates every page, collects the changes, stores the unit IDs on the operations, builds
    /// the plugin configuration and raises Pokracovat.
    /// </summary>
    private void Odeslat()
    {
        TextChyby.IsVisible = false;

        // každá stránka se zkontroluje; při chybě se průvodce na ni vrátí
        for (var i = 0; i < _stranky.Count; i++)
            if (!StrankaSedi(_stranky[i]))
            {
                // The error text is captured first because Zobrazit hides the error label, and it
                // is then shown again.
                var chyba = TextChyby.Text ?? "";
                Zobrazit(i);
                Nahlasit(chyba);
                return;
            }

        var zmeny = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // hodnoty z přeskočených stránek se nezapisují
        foreach (var pole in _pole.Where(p => !_preskoceno || !JeNaDoplnujici(p)))
        {
            if (!pole.Zmeneno) continue;
            zmeny[pole.Polozka] = pole.Hodnota;
        }
        foreach (var p in _provozy)
            p.IdJednotky = _idJednotky.GetValueOrDefault(p.Sekce)?.Text?.Trim() ?? p.IdJednotky;

        // konfigurace pluginu se sestaví z jeho stránky; chyba v ní uložení zastaví
        string? konfiguracePluginu = null;
        if (_plugin is not null)
        {
            // When the plugin configuration fails to build, saving stops with its error shown.
            // Nothing has been closed or raised at that point.
            var (konfigurace, chyba) = _plugin.Sestavit();
            if (chyba is not null)
            {
                Nahlasit(chyba);
                return;
            }
            konfiguracePluginu = konfigurace;
        }

        // úplné nastavení: původní hodnoty přepsané změnami a EIC z certifikátu
        var ucinne = new Dictionary<string, string>(_puvodni, StringComparer.OrdinalIgnoreCase);
        foreach (var (klic, hodnota) in zmeny)
            ucinne[klic] = hodnota;
        ucinne["EIC"] = _cert.Eic;

        _zapisnik.Info("nastavení", $"ke změně {zmeny.Count} parametrů: {string.Join(", ", zmeny.Keys)}");
        // The connection is released before the listener runs.
        Zavrit();
        // Only the proposed series still selected in their field are created.
        var noveRady = _noveRady.Where(r =>
            ucinne.GetValueOrDefault(r.Fiskalni ? "IDENTCISELRADAFISKALUCTY" : "IDENTCISELRADANEFISKALUCTY") == r.Klic).ToArray();
        if (noveRady.Length > 0)
            _zapisnik.Info("číselné řady", "při uložení se založí: " + string.Join(", ", noveRady.Select(r => r.Klic + " (" + r.Nazev + ")")));
        Pokracovat?.Invoke(new NastaveniKZapisu(zmeny, konfiguracePluginu, ucinne, noveRady));
    }

    /// <summary>
    /// Spojení zůstává otevřené od načtení až do odeslání nebo návratu zpět; zavírá se na pozadí.
    /// </summary>
    private void Zavrit()
    {
        // The field is cleared before disposal starts, so a second call finds null and does
        // nothing.
        var spojeni = _spojeni;
        _spojeni = null;
        if (spojeni is null) return;
        // Disposal runs on a background task and is not awaited. A failure there is logged as a
        // warning.
        _ = Task.Run(async () =>
        {
            try { await spojeni.DisposeAsync(); }
            catch (Exception e) { _zapisnik.Varovani("nastavení", "zavření spojení: " + e.Message); }
        });
    }

    /// <summary>
    /// Shows an error in the shared error label. Zobrazit and StrankaSedi hide it again.
    /// </summary>
    private void Nahlasit(string text)
    {
        TextChyby.Text = text;
        TextChyby.IsVisible = true;
    }

    /// <summary>
    /// Loading failures are shown in red in the loading text on the UI thread, and the pages are
    /// never built.
    /// </summary>
    private void Selhalo(string text) => Dispatcher.UIThread.Post(() =>
    {
        TextNacitani.Text = text;
        TextNacitani.Foreground = new SolidColorBrush(Color.Parse("#b3261e"));
    });

    /// <summary>Jedna stránka průvodce: buď obsah z katalogu, nebo souhrn.</summary>
    private sealed record Stranka(string Nadpis, string? Popis, Control? Obsah, IReadOnlyList<PoleParametru> Pole,
                                  bool MaIdJednotky = false, bool JeShrnuti = false, bool JeRozcestnik = false,
                                  bool JeDoplnujici = false);
}
