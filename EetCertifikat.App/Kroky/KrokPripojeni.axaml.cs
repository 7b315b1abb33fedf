/*
 * Lets the user pick an installation found on disk, choose one of its venues (`Provoz`) and enter
 * a name and password, then raises `Pokracovat` with those choices. The constructor starts
 * `HledatAsync`, which runs `HledacInstalace.Najit` on a worker thread. Each installation found is
 * posted to the UI thread into `Pribyla`, and the final `VysledekHledani` goes to `Dohledano`.
 * `Pouzit` applies one installation by rebuilding the venue radio rows, `Prepocitat` enables the
 * next button, and `Odeslat` collects the checked venues. State shared across these is
 * `_nalezene`, `_instalace`, `_zasah` and `_ruseni`; starting a new search cancels the previous
 * one so its pending posts do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using EetCertifikat.Core.Prostredi;
using EetCertifikat.Core.Zpravy;

namespace EetCertifikat.App.Kroky;

/// <summary>
/// Výběr instalace Septimu a provozu (databáze). Hledání je asynchronní: okno se zobrazí okamžitě,
/// instalace se doplňují postupně, jak je hledač najde. Ruční výběr složky sám pouští hledání znovu.
/// </summary>
public partial class KrokPripojeni : UserControl
{
    private readonly Zapisnik _zapisnik;
    /// <summary>
    /// Pairs each venue of the currently applied installation with its radio button; `Pouzit`
    /// rebuilds it, and `Prepocitat` and `Odeslat` read the checked state from it.
    /// </summary>
    private readonly List<(Provoz Provoz, RadioButton Radek)> _radky = new();
    /// <summary>
    /// Kept in the same order as the items of `SeznamInstalaci`, so the list's `SelectedIndex`
    /// indexes straight into it.
    /// </summary>
    private readonly List<InstalaceSeptimu> _nalezene = new();
    private InstalaceSeptimu? _instalace;
    /// <summary>
    /// Set by typing into the name or password field or toggling a venue radio, and cleared at the
    /// start of each search; `Pribyla` uses it to decide whether a newly found installation may
    /// discard the current selection.
    /// </summary>
    private bool _zasah;          // hledá se dál a uživatel mezitím klepl
    /// <summary>
    /// Token source of the newest search only; cancelling it turns the queued UI posts of the older
    /// search into no-ops.
    /// </summary>
    private CancellationTokenSource? _ruseni;

    public event Action? Zpet;
    /// <summary>
    /// Arguments are the installation, the checked venues, the name and the password, with null
    /// text passed as an empty string.
    /// </summary>
    public event Action<InstalaceSeptimu, IReadOnlyList<Provoz>, string, string>? Pokracovat;

    /// <summary>
    /// Starts an automatic search with no manual folder, logging to memory.
    /// </summary>
    public KrokPripojeni() : this(Zapisnik.DoPameti(), null)
    {
    }

    public KrokPripojeni(Zapisnik zapisnik, string? rucniSlozka)
    {
        _zapisnik = zapisnik;
        InitializeComponent();

        TlacitkoSlozka.Click += async (_, _) => await VybratSlozkuAsync();
        TlacitkoDal.Click += (_, _) => Odeslat();
        TlacitkoZpet.Click += (_, _) => Zpet?.Invoke();

        // The bounds check ignores index -1 after a cleared selection. The reference check avoids
        // rebuilding the rows, which would lose checked radios, when the selected installation is
        // already applied.
        SeznamInstalaci.SelectionChanged += (_, _) =>
        {
            int volba = SeznamInstalaci.SelectedIndex;
            if (volba >= 0 && volba < _nalezene.Count && _nalezene[volba] != _instalace)
                Pouzit(_nalezene[volba]);
        };
        PoleJmeno.TextChanged += (_, _) => { _zasah = true; Prepocitat(); };
        PoleHeslo.TextChanged += (_, _) => { _zasah = true; Prepocitat(); };

        // Not awaited, so the constructor returns and the control shows before anything is found.
        _ = HledatAsync(rucniSlozka);
    }

    private async System.Threading.Tasks.Task HledatAsync(string? rucniSlozka)
    {
        // The new source is also kept in a local, so the callbacks below test the token of their
        // own search rather than whichever search is newest when they run.
        _ruseni?.Cancel();
        var ruseni = _ruseni = new CancellationTokenSource();

        _nalezene.Clear();
        _instalace = null;
        _zasah = false;
        SeznamInstalaci.ItemsSource = null;
        PanelInstalaci.IsVisible = false;
        RozbalitInstalace();
        TextHledani.Text = "Hledám instalaci Septimu…";
        TextHledaniDetail.IsVisible = false;

        // `Najit` may invoke the callback on the worker thread, so each found installation is
        // marshalled to the UI thread before it touches controls.
        VysledekHledani vysledek = await System.Threading.Tasks.Task.Run(() =>
            HledacInstalace.Najit(rucniSlozka, _zapisnik, instalace =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (ruseni.IsCancellationRequested)
                        return;
                    Pribyla(instalace);
                });
            }, ruseni.Token));

        // Posted behind the callbacks the search has already posted, so the final result is
        // applied last. A search that was superseded meanwhile must not overwrite the state the
        // newer search has built.
        Dispatcher.UIThread.Post(() =>
        {
            if (!ruseni.IsCancellationRequested)
                Dohledano(vysledek);
        });
    }

    /// <summary>
    /// Adds a found installation to the list. The first one is applied at once. From the second on,
    /// the list panel appears: if the user has not touched anything yet, the selection is dropped
    /// so they choose; otherwise their choice stays and a hint is shown.
    /// </summary>
    private void Pribyla(InstalaceSeptimu instalace)
    {
        _nalezene.Add(instalace);
        SeznamInstalaci.ItemsSource = _nalezene.Select(i => i.Popis).ToList();

        if (_nalezene.Count == 1)
        {
            // Setting index 0 fires `SelectionChanged`, which already calls `Pouzit`; the
            // reference check below then skips a second rebuild.
            SeznamInstalaci.SelectedIndex = 0;
            if (_instalace != instalace)
                Pouzit(instalace);
            TextHledani.Text = "Lanrivan: " + instalace.Slozka + " — hledám dál…";
            return;
        }

        PanelInstalaci.IsVisible = true;
        TlacitkoSlozka.IsVisible = true;
        TextHledani.Text = $"Nalezeno {_nalezene.Count} instalací Septimu, hledám dál…";

        if (_zasah)
        {
            TextHledaniDetail.Text = "Mezitím se našla další instalace. Pokud je ta vaše jiná, vyberte ji v seznamu níž.";
            TextHledaniDetail.IsVisible = true;
        }
        else
        {
            // Uživatel ještě nic nezvolil: výběr se zruší a instalaci si vybere sám.
            _instalace = null;
            // The resulting `SelectionChanged` with -1 is ignored by the handler's bounds check.
            SeznamInstalaci.SelectedIndex = -1;
            PanelProvozu.IsVisible = false;
            PanelPrihlaseni.IsVisible = false;
            TextHledaniDetail.IsVisible = false;
            RozbalitInstalace();
        }
    }

    /// <summary>
    /// Runs once per search after it finishes, after its live callbacks. With one installation,
    /// the one from live callbacks is already applied. If it is the same object, the reference
    /// check skips re-applying it and the user's input is kept.
    /// </summary>
    private void Dohledano(VysledekHledani vysledek)
    {
        // Not found: shows advice matching the reason and offers the manual folder button.
        if (!vysledek.Naslo)
        {
            _zapisnik.Varovani("prostředí", $"Lanrivan nenalezen ({vysledek.Duvod}).");
            TextHledani.Text = vysledek.Duvod == DuvodNenalezeni.StaraVerze
                ? "Na tomto počítači je jen Lanrivan 3."
                : "Lanrivan se na tomto počítači nepodařilo najít.";
            TextHledaniDetail.Text = Poradit(vysledek);
            TextHledaniDetail.IsVisible = true;
            TlacitkoSlozka.IsVisible = true;
            Nedokonceno(vysledek);
            return;
        }

        _zapisnik.Info("prostředí", $"Nalezeno {vysledek.Instalace.Count} instalací.");
        TlacitkoSlozka.IsVisible = true;

        // With one installation, the result object is normally the one already applied by
        // `Pribyla`, so nothing is rebuilt and the entered name, password and radio state survive.
        if (vysledek.Instalace.Count == 1)
        {
            if (_instalace != vysledek.Instalace[0])
                Pouzit(vysledek.Instalace[0]);
            TextHledani.Text = "Lanrivan: " + vysledek.Instalace[0].Slozka;
            Nedokonceno(vysledek);
            return;
        }

        PanelInstalaci.IsVisible = true;
        // With several installations, the header shows the chosen folder only when one is still
        // applied, which happens when the user picked one or intervened before the second arrived.
        TextHledani.Text = _instalace == null
            ? $"Nalezeno {vysledek.Instalace.Count} instalací Septimu. Vyberte tu správnou:"
            : "Lanrivan: " + _instalace.Slozka;
        Nedokonceno(vysledek);
    }

    /// <summary>
    /// Runs at the end of every branch of `Dohledano`. When the disk walk was cut short, its
    /// message replaces whatever detail text was set just before, including the advice from
    /// `Poradit`.
    /// </summary>
    private void Nedokonceno(VysledekHledani vysledek)
    {
        if (!vysledek.Neuplne)
            return;
        _zapisnik.Varovani("prostředí", "Průchod disků nedoběhl, seznam nemusí být úplný.");
        TextHledaniDetail.Text = "Prohledávání disků trvalo příliš dlouho a bylo zastaveno, " +
                                 "takže seznam nemusí být úplný. Pokud mezi nalezenými instalacemi ta vaše není, " +
                                 "vyberte její složku ručně.";
        TextHledaniDetail.IsVisible = true;
        TlacitkoSlozka.IsVisible = true;
    }

    /// <summary>
    /// Any reason not listed, including one from a manual folder that held nothing, gets the
    /// generic request to pick the folder.
    /// </summary>
    private static string Poradit(VysledekHledani v) => v.Duvod switch
    {
        DuvodNenalezeni.StaraVerze =>
            "Našel se jen Lanrivan 3, který elektronickou evidenci tržeb 2.0 nepodporuje. " +
            "Nastavit ji jde až v Septimu 4; obraťte se prosím na podporu. " +
            "Nalezeno v: " + v.Podrobnost,
        DuvodNenalezeni.IniBezProvozu =>
            "Manazer.ini se našel, ale není v něm žádný provoz. Soubor: " + v.Podrobnost,
        DuvodNenalezeni.ChybiIni =>
            "Složka se Septimem se našla, ale není v ní Manazer.ini se seznamem provozů. " +
            "Hledáno v: " + v.Podrobnost,
        _ =>
            "Vyberte prosím složku, ve které je Lanrivan nainstalovaný (je v ní soubor ASWpkg.bpl a Manazer.ini).",
    };

    /// <summary>
    /// Applying an installation logs it, marks the search frame green and builds one radio row per
    /// venue. When there is exactly one venue its radio starts checked, so only the login fields
    /// remain to fill in.
    /// </summary>
    private void Pouzit(InstalaceSeptimu instalace)
    {
        _instalace = instalace;
        _zapisnik.Info("prostředí", $"Lanrivan: {instalace.Slozka} ({instalace.JakNalezeno}), " +
                                    $"provozů: {instalace.Provozy.Count}");

        TextHledani.Text = "Lanrivan: " + instalace.Slozka;
        TextHledaniDetail.Text = $"Nalezeno {instalace.JakNalezeno}, " +
                                 $"seznam provozů z {System.IO.Path.GetFileName(instalace.CestaKIni)}.";
        TextHledaniDetail.IsVisible = true;
        RamHledani.Background = new SolidColorBrush(Color.Parse("#e9f6ee"));

        NadpisProvozu.Text = instalace.Provozy.Count == 1
            ? "Nalezen jeden provoz:"
            : $"Vyberte provoz ({instalace.Provozy.Count} k dispozici):";

        // Rows of a previously applied installation are dropped, so `Prepocitat` and `Odeslat`
        // never see stale venues.
        _radky.Clear();
        var polozky = new List<Control>();
        foreach (Provoz provoz in instalace.Provozy)
        {
            // The shared `GroupName` makes the radios mutually exclusive, so at most one venue is
            // normally checked.
            var radek = new RadioButton
            {
                GroupName = "provoz",
                IsChecked = instalace.Provozy.Count == 1,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Attached after `IsChecked` was set in the initializer, so the automatic pre-check of
            // a single venue does not count as user intervention.
            radek.IsCheckedChanged += (_, _) => { _zasah = true; Prepocitat(); };

            polozky.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 8,
                Margin = new Thickness(8, 6, 8, 6),
                Children =
                {
                    radek,
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Children =
                        {
                            new TextBlock { Text = provoz.Nazev, FontWeight = FontWeight.SemiBold },
                            new TextBlock
                            {
                                Text = provoz.ConnectionStringProZobrazeni,
                                FontSize = 11,
                                Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")),
                                TextWrapping = TextWrapping.Wrap,
                            },
                        },
                    },
                },
            });
            _radky.Add((provoz, radek));
        }
        SeznamProvozu.ItemsSource = polozky;

        PanelProvozu.IsVisible = true;
        PanelPrihlaseni.IsVisible = true;
        SrolovatInstalace(instalace);
        Prepocitat();
    }

    /// <summary>
    /// Collapses the installation list to a one-line header only when the list is shown; with a
    /// single installation the panel stays hidden.
    /// </summary>
    private void SrolovatInstalace(InstalaceSeptimu instalace)
    {
        if (!PanelInstalaci.IsVisible)
            return;
        NadpisInstalaci.Text = "Vybraná instalace: " + instalace.Slozka + " — klepnutím sem vyberete jinou";
        RozbaleniInstalaci.IsExpanded = false;
    }

    private void RozbalitInstalace()
    {
        NadpisInstalaci.Text = "Na tomto počítači je víc instalací Septimu. Vyberte tu správnou:";
        RozbaleniInstalaci.IsExpanded = true;
    }

    /// <summary>
    /// The name must contain a non-whitespace character, while the password only has to be
    /// non-empty, so a password of spaces is accepted.
    /// </summary>
    private void Prepocitat()
    {
        bool opravneni = _radky.Any(r => r.Radek.IsChecked == true);
        bool prihlaseni = !string.IsNullOrWhiteSpace(PoleJmeno.Text)
                          && !string.IsNullOrEmpty(PoleHeslo.Text);
        TlacitkoDal.IsEnabled = opravneni && prihlaseni;
    }

    /// <summary>
    /// Guards repeat the button's enabling rule, because `Zpristupnit` can enable the button from
    /// outside; any earlier error text is hidden before continuing.
    /// </summary>
    private void Odeslat()
    {
        if (_instalace == null)
            return;
        var zapojene = _radky
            .Where(r => r.Radek.IsChecked == true)
            .Select(r => r.Provoz)
            .ToList();
        if (zapojene.Count == 0)
            return;

        TextChyby.IsVisible = false;
        Pokracovat?.Invoke(_instalace, zapojene, PoleJmeno.Text ?? "", PoleHeslo.Text ?? "");
    }

    /// <summary>
    /// Lets the caller show an error under the form after handling `Pokracovat`.
    /// </summary>
    public void Nahlasit(string text)
    {
        TextChyby.Text = text;
        TextChyby.IsVisible = true;
    }

    /// <summary>
    /// Overrides the enabled state until the next field edit or radio toggle runs `Prepocitat`
    /// again.
    /// </summary>
    public void Zpristupnit(bool ano) => TlacitkoDal.IsEnabled = ano;

    private async System.Threading.Tasks.Task VybratSlozkuAsync()
    {
        TopLevel? vrstva = TopLevel.GetTopLevel(this);
        if (vrstva == null)
            return;

        IReadOnlyList<IStorageFolder> vyber = await vrstva.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Vyberte složku, kde je nainstalovaný Lanrivan", AllowMultiple = false });
        // A cancelled picker gives an empty list, and a folder without a local path gives null;
        // both leave the current state untouched.
        string? slozka = vyber.FirstOrDefault()?.TryGetLocalPath();
        if (slozka == null)
            return;

        PanelInstalaci.IsVisible = false;
        PanelProvozu.IsVisible = false;
        PanelPrihlaseni.IsVisible = false;
        TextHledani.Text = "Hledám instalaci Septimu…";
        // `HledatAsync` cancels any search still running, so the automatic search cannot overwrite
        // the results for the chosen folder.
        await HledatAsync(slozka);
    }
}
