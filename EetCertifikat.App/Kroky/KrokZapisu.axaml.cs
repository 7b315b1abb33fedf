/*
 * Runs the final step as a UI control: it checks the PokladniCertifikat against every provoz, and
 * writes settings only if each check passes, then shows a summary. SpustitAsync starts the work
 * from the constructor. The verification half runs on the calling thread. Findings, progress
 * messages and the final summary are posted to the Avalonia UI thread before they touch controls.
 * Findings and messages collect in SeznamZprav, the outcome in PanelShrnuti and read-back results
 * in PanelKontroly. The host reacts to the Hotovo and Zpet events raised by the two buttons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using EetCertifikat.Core;
using EetCertifikat.Core.Certifikat;
using EetCertifikat.Core.Databaze;
using EetCertifikat.Core.Eet;
using EetCertifikat.Core.Prostredi;
using EetCertifikat.Core.Zpravy;

namespace EetCertifikat.App.Kroky;

/// Poslední krok. Probírá seznam provozů; certifikát se ověřuje PŘED jakýmkoli zápisem
/// a zapisuje se jen tehdy, když ověřením prošly všechny provozy.
public partial class KrokZapisu : UserControl
{
    readonly Zapisnik _zapisnik;
    readonly IReadOnlyList<Provoz> _provozy;
    readonly PokladniCertifikat? _cert;
    readonly NastaveniKZapisu _nastaveni;
    readonly PrihlaseniKProvozu _prihlaseni;
    readonly OtevritSpojeni? _otevrit;
    /// <summary>
    /// Result of Overit, which SpustitAsync uses to choose between the failure summary and writing.
    /// </summary>
    bool _overeno;

    /// <summary>
    /// Shared brushes for recurring colours; Brush builds a fresh instance for colours used in only
    /// one place.
    /// </summary>
    static readonly SolidColorBrush Text = Brush("#30363d");
    static readonly SolidColorBrush TextSlaby = Brush("#5f6b7a");
    static readonly SolidColorBrush Zeleny = Brush("#1b6b34");
    static readonly SolidColorBrush Oranzovy = Brush("#8a5a00");

    public event Action? Hotovo;
    public event Action? Zpet;

    /// <summary>
    /// Builds the control with an in-memory Zapisnik, no provozy, no certificate and empty
    /// settings. The loops in Overit and ZapsatAsync then run zero times, so the null certificate
    /// is never passed on.
    /// </summary>
    public KrokZapisu() : this(Zapisnik.DoPameti(), [], null,
        new NastaveniKZapisu(new Dictionary<string, string>(), null, new Dictionary<string, string>(), null), new PrihlaseniKProvozu("", ""))
    { }

    public KrokZapisu(Zapisnik zapisnik, IReadOnlyList<Provoz> provozy, PokladniCertifikat? cert, NastaveniKZapisu nastaveni, PrihlaseniKProvozu prihlaseni,
        OtevritSpojeni? otevrit = null)
    {
        _zapisnik = zapisnik; _provozy = provozy; _cert = cert; _nastaveni = nastaveni; _prihlaseni = prihlaseni; _otevrit = otevrit;
        InitializeComponent();
        TlacitkoKonec.Click += (_, _) => Hotovo?.Invoke();
        TlacitkoZpet.Click += (_, _) => Zpet?.Invoke();
        // A single provoz is named; otherwise only the count is shown, e.g. 3 gives "3 provozů,
        // jeden po druhém."
        TextUvod.Text = provozy.Count == 1
            ? $"Provoz {provozy[0].Nazev}."
            : $"{provozy.Count} provozů, jeden po druhém.";
        // The returned task is discarded, so the outcome is reported only through the UI.
        // Everything before the first await inside, including all of Overit, runs before the
        // constructor returns.
        _ = SpustitAsync();
    }

    async Task SpustitAsync()
    {
        TextNadpis.Text = "Ověřuji certifikát";
        _overeno = Overit();

        // One failing provoz is enough to skip writing for all of them.
        if (!_overeno)
        {
            // Posted rather than called, so it is queued behind the findings Overit has already
            // posted.
            Avalonia.Threading.Dispatcher.UIThread.Post(NeoverenoDokonceno);
            return;
        }

        TextNadpis.Text = "Ukládám nastavení do Septimu";
        await ZapsatAsync();
    }

    /// Vrací, že všechny provozy dopadly kladně. Nálezy jdou do seznamu hned.
    bool Overit()
    {
        // Does not stop at the first failure: every provoz is checked so all findings get listed,
        // and vse only records whether any result had LzeZapsat false.
        var vse = true;

        foreach (var provoz in _provozy)
        {
            // All values come from the effective settings through Hodnota; POVERENIVICEPOPL counts
            // as set only when its trimmed value is exactly "1".
            var vysledek = MistniOvereni.Overit(_cert!, provoz.IdJednotky, Adresa(),
                Hodnota("EICPOVERUJICIHO"), Hodnota("POVERENIVICEPOPL") == "1", _zapisnik);

            // Each finding is queued to the UI thread; provoz and nalez are per-iteration
            // variables, so each lambda captures its own pair.
            foreach (var nalez in vysledek.Nalezy)
                Avalonia.Threading.Dispatcher.UIThread.Post(() => PridatNalez(provoz, nalez));

            if (!vysledek.LzeZapsat)
                vse = false;
        }

        return vse;
    }

    void PridatNalez(Provoz provoz, Nalez nalez)
    {
        // The provoz name is prefixed only when there are several, to tell their lines apart.
        var za = _provozy.Count > 1 ? $"{provoz.Nazev}: " : "";
        // Any severity other than Ok or Varovani gets the error icon and colour.
        var ikona = nalez.Zavaznost switch
        {
            Zavaznost.Ok => "✅",
            Zavaznost.Varovani => "⚠\uFE0F",
            _ => "❌",
        };
        var radek = new StackPanel { Spacing = 1 };
        radek.Children.Add(new SelectableTextBlock
        {
            Text = $"{ikona} {za}{nalez.Nazev}: {nalez.Hlaska}",
            TextWrapping = TextWrapping.Wrap,
            Foreground = nalez.Zavaznost switch
            {
                Zavaznost.Ok => Zeleny,
                Zavaznost.Varovani => Oranzovy,
                _ => Brush("#b3261e"),
            },
        });
        // Optional advice line, indented 22 px below the main line in a smaller, muted font.
        if (nalez.CoSTim is { } coSTim)
            radek.Children.Add(new TextBlock
            {
                Text = coSTim,
                Margin = new Thickness(22, 0, 0, 0),
                FontSize = 12,
                Foreground = TextSlaby,
                TextWrapping = TextWrapping.Wrap,
            });

        SeznamZprav.Children.Add(radek);
    }

    /// <summary>
    /// Nothing was written, so the Back button is shown to let the user correct the cause and
    /// retry.
    /// </summary>
    void NeoverenoDokonceno()
    {
        TextNadpis.Text = "Certifikát neprošel ověřením";
        RamShrnuti.IsVisible = true;
        RamShrnuti.Background = Brush("#fdeceb");
        PanelShrnuti.Children.Add(new TextBlock
        {
            Text = "Do databáze se nic nezapisovalo.",
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        PanelShrnuti.Children.Add(Poznamka(
            "Důvod je vypsaný výš. Opravte ho prosím a zkuste to znovu; nastavení v databázi zůstalo, jak bylo."));

        PanelTlacitek.IsVisible = true;
        TlacitkoZpet.IsVisible = true;
    }

    async Task ZapsatAsync()
    {
        // The queue is kept after writing so Dokonceno can read ObsahujeChybu; each new Zprava is
        // posted to the UI thread before controls are added.
        var fronta = new FrontaZprav();
        fronta.Pribyla += z => Avalonia.Threading.Dispatcher.UIThread.Post(() => PridatZpravu(z));

        // Uses the injected OtevritSpojeni if one was given, otherwise one built from the
        // Zapisnik.
        var pruvodce = new Pruvodce(fronta, _otevrit ?? ProvozSpojeni.Tovarna(_zapisnik));
        // URL is read here from the raw Parametry, not from Ucinne as in Adresa; if it is missing,
        // url stays null.
        _nastaveni.Parametry.TryGetValue("URL", out var url);
        var nastaveni = new NastaveniEet(url, null, _nastaveni.Parametry, _nastaveni.KonfiguracePluginu, _nastaveni.NoveRady);
        var hotovo = 0;

        // Provozy are processed one after another; hotovo counts those for which
        // ZpracovatProvozAsync returned true.
        foreach (var provoz in _provozy)
            if (await pruvodce.ZpracovatProvozAsync(provoz, _prihlaseni, _cert!, true, true, nastaveni))
                hotovo++;

        Avalonia.Threading.Dispatcher.UIThread.Post(() => Dokonceno(hotovo, fronta));
    }

    void PridatZpravu(Zprava z)
    {
        // A prefix is added only with several provozy and a non-empty provoz name on the message.
        var za = _provozy.Count > 1 && z.Provoz.Length > 0 ? $"{z.Provoz}: " : "";
        SeznamZprav.Children.Add(new SelectableTextBlock
        {
            Text = $"{z.Ikona} {za}{z.ProUzivatele}",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush(z.Uroven switch
            {
                UrovenZpravy.Chyba => "#b3261e",
                UrovenZpravy.Varovani => "#8a5a00",
                UrovenZpravy.Uspech => "#1b6b34",
                _ => "#30363d",
            }),
        });
    }

    void Dokonceno(int hotovo, FrontaZprav fronta)
    {
        // With 3 provozy and 2 saved, vse and nic are both false, so the heading reports a partial
        // save and the text reads "Uloženo do 2 z 3 provozů".
        var vse = hotovo == _provozy.Count;
        var nic = hotovo == 0;
        TextNadpis.Text = nic ? "Nastavení se neuložilo"
            : vse ? "Ověřeno a uloženo"
            : "Část nastavení se neuložila";
        RamShrnuti.IsVisible = true;
        // Nothing saved takes precedence. Otherwise any error in the queue or any unsaved provoz
        // gives the warning colour, and only a full run without errors gets the success colour.
        RamShrnuti.Background = Brush(nic ? "#fdeceb" : fronta.ObsahujeChybu || !vse
            ? "#fff6e0" : "#e9f6ee");
        PanelShrnuti.Children.Add(new TextBlock
        {
            Text = vse
                ? "Certifikát ověřen a uložen. Nastavení je v databázi."
                : $"Certifikát ověřen. Uloženo do {hotovo} z {_provozy.Count} provozů; u zbytku je důvod vypsaný výš.",
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        if (nic)
        {
            // ZapsanoDoDatabaze on any provoz selects wording that admits a partial write before
            // the failure.
            var cast = _provozy.Any(p => p.ZapsanoDoDatabaze);
            PanelShrnuti.Children.Add(Poznamka((cast
                    ? "Do databáze se zapisovalo, než to skončilo chybou – co se stihlo uložit, je vidět v protokolu. "
                    : "V databázi se nic nezměnilo. ")
                + "Protokol se průběžně ukládá sám; cesta k němu je v patičce okna. Až budete volat podpoře, "
                + "mějte ji po ruce — technik z něj pozná, co přesně se nepovedlo."));
            PanelShrnuti.Children.Add(Poznamka("Vyplněné nastavení se neztratilo. Až bude příčina odstraněná, "
                + "vraťte se tlačítkem na nastavení a uložte znovu — certifikát ani heslo k němu znovu zadávat nemusíte."));
            PanelTlacitek.IsVisible = true;
            TlacitkoZpet.IsVisible = true;
            // Returns before the verification notes and the read-back, which are shown only when
            // something was saved.
            return;
        }

        PanelShrnuti.Children.Add(Poznamka("Certifikát prošel ověřením: klíč k němu patří a zkušební zpráva se jím podepsala. "
            + "To je všechno, co jde ověřit bez odeslání."));
        PanelShrnuti.Children.Add(Poznamka(NeoverenoSiti()));
        PanelShrnuti.Children.Add(JakZkontrolovat());

        VypsatKontrolu();

        PanelTlacitek.IsVisible = true;
        // Back stays hidden only when every provoz was saved.
        TlacitkoZpet.IsVisible = !vse;
    }

    string NeoverenoSiti() =>
        "Spojení s finanční správou vyzkoušené není. Produkční prostředí se spouští 1. 1. 2027 a do té doby na jeho adrese nic neodpovídá; "
        + "zkušební prostředí zase přijímá jen své vlastní certifikáty, takže ostrý certifikát v něm vyzkoušet nejde. "
        + "Že finanční správa certifikát zná a evidenční jednotku eviduje, se pozná až prvním odesláním.";

    Control JakZkontrolovat()
    {
        var box = new StackPanel { Spacing = 4, Margin = new Thickness(0, 6, 0, 0) };
        box.Children.Add(new TextBlock
        {
            Text = "Po 1. 1. 2027 si prosím ověřte, že evidence běží",
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        box.Children.Add(Poznamka(
            "Na informačním pozadí Manažeru je vidět počet neodeslaných zpráv elektronické evidence. "
            + "Když máte informační pozadí vypnuté, otevřete v Manažeru menu Finance → Elektronická fiskalizace a zobrazte pohled Zpracované záznamy; "
            + "je-li v něm aspoň jeden záznam, nastavení proběhlo v pořádku."));
        return box;
    }

    void VypsatKontrolu()
    {
        // OfType drops provozy without a ZpetnaKontrola; if none are left, the read-back frame
        // stays hidden.
        var casti = _provozy.Select(p => p.Kontrola).OfType<ZpetnaKontrola>().ToList();
        if (casti.Count == 0)
            return;

        // Certificate details and parameter lines come from the first result only, while the count
        // sums all results. For example, 5 and 4 parameters over two provozy report 9 but list
        // only the first five.
        var prvni = casti[0];
        RamKontroly.IsVisible = true;
        PanelKontroly.Children.Clear();
        PanelKontroly.Children.Add(new TextBlock { Text = "Zkontrolováno čtením z databáze", FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });

        PanelKontroly.Children.Add(Poznamka(
            $"Certifikát se z databáze přečetl zpátky a je čitelný: poplatník {prvni.Poplatnik}, sériové číslo {prvni.SerioveCislo}, "
            + $"platí do {prvni.PlatnyDo:d. M. yyyy}. Soukromý klíč je uložený a databáze ho zašifrovala."
            + (prvni.KlicRozsifrovatelny == true ? " Ověřeno i to, že ho Lanrivan umí rozšifrovat." : "")));
        // A null KlicRozsifrovatelny means the answer is unknown and gets its own note; false adds
        // no sentence.
        if (prvni.KlicRozsifrovatelny is null)
            PanelKontroly.Children.Add(Poznamka("Jestli Lanrivan soukromý klíč umí rozšifrovat, tahle verze databáze odpovědět neumí – pozná se to až prvním odeslanou tržbou."));

        var overenoParametru = casti.Sum(x => x.Overeno.Count);
        if (overenoParametru > 0)
            PanelKontroly.Children.Add(Poznamka(_provozy.Count == 1
                ? $"Zpátky přečteno a ověřeno {overenoParametru} parametrů:"
                : $"Zpátky přečteno a ověřeno {overenoParametru} parametrů ve {casti.Count} provozech:"));
        foreach (var radek in prvni.Overeno)
            PanelKontroly.Children.Add(new SelectableTextBlock
            {
                Text = "• " + radek,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Text,
            });

        // Mismatches from all provozy are merged and de-duplicated, so a shared one appears once.
        foreach (var n in casti.SelectMany(x => x.Neshody).Distinct())
            PanelKontroly.Children.Add(new SelectableTextBlock { Text = "⚠ " + n, TextWrapping = TextWrapping.Wrap, Foreground = Oranzovy });

        PanelKontroly.Children.Add(Poznamka(
            "Odesílání tím vyzkoušené není. Zprávy posílá služba Septimu, která se spouští zvlášť, a spojení s finanční správou začne fungovat až 1. 1. 2027. "
            + "Ověřené je, že nastavení je v databázi uložené správně."));
    }

    string? Adresa() => Hodnota("URL");

    /// <summary>
    /// Returns the trimmed value, or null for a missing, empty or whitespace-only setting.
    /// </summary>
    string? Hodnota(string polozka) =>
        _nastaveni.Ucinne.TryGetValue(polozka, out var hodnota) && !string.IsNullOrWhiteSpace(hodnota) ? hodnota.Trim() : null;

    /// <summary>
    /// Small muted note style shared by the summary and read-back panels.
    /// </summary>
    static TextBlock Poznamka(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = Text,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Parses the colour string into a new brush on every call.
    /// </summary>
    static SolidColorBrush Brush(string rgb) => new(Color.Parse(rgb));
}
