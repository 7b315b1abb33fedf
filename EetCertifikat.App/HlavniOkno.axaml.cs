/*
 * Main window that runs a wizard of steps (Úvod, Připojení, Certifikát, Nastavení, Zápis) by
 * swapping one control into the Obsah panel. Each step's Pokracovat and Zpet events call the next
 * or previous Na… method, which reuses a cached step or builds and wires a new one. PrihlasitAsync
 * keeps the name and password from the connection step in fields, and OtevritPrihlasene and
 * NaZapis reuse them later. The window also sizes itself to the screen and logs unhandled UI
 * exceptions and shows them instead of letting them end the program. It can save the whole log or
 * open the log's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using EetCertifikat.App.Kroky;
using EetCertifikat.Core;
using EetCertifikat.Core.Certifikat;
using EetCertifikat.Core.Databaze;
using EetCertifikat.Core.Prostredi;
using EetCertifikat.Core.Zpravy;

namespace EetCertifikat.App;

/// <summary>
/// Hlavní okno. Celý prostor pod pruhem patří krokům — ne jediný velký formulář,
/// na který klient zírá a nemá tušení, kde začít.
/// </summary>
public partial class HlavniOkno : Window
{
    private readonly Zapisnik _zapisnik;
    private readonly string? _rucniSlozka;
    /// <summary>
    /// Set in PrihlasitAsync before any connection is tried, so they hold the last credentials
    /// entered even if that login failed.
    /// </summary>
    private string _jmeno;
    private string _heslo;

    /// <summary>
    /// Sizes in device-independent units; Rozmer caps them at PodilPlochy of the screen's working
    /// area and then raises them to the minimum.
    /// </summary>
    private const double VychoziSirka = 1180;
    private const double VychoziVyska = 1200;
    private const double NejmensiSirka = 720;
    private const double NejmensiVyska = 520;
    private const double PodilPlochy = 0.95;
    /// <summary>
    /// Set only once a screen was found and the size computed, so the constructor and OnOpened do
    /// the sizing at most once between them.
    /// </summary>
    private bool _velikostDopoctena;

    private KrokUvod? _krokUvod;
    private KrokPripojeni? _krokPripojeni;
    private KrokCertifikat? _krokCertifikat;
    private KrokNastaveni? _krokNastaveni;
    /// <summary>
    /// Records which provozy list and certificate the cached KrokNastaveni was built for, so
    /// NaNastaveni can tell when it must build a new one.
    /// </summary>
    private (IReadOnlyList<Provoz> provozy, PokladniCertifikat cert)? _zakladNastaveni;

    public HlavniOkno() : this(null) { }

    public HlavniOkno(string? rucniSlozka)
    {
        _rucniSlozka = rucniSlozka;
        _zapisnik = Program.Zapisnik;
        InitializeComponent();
        // Runs before any step is shown; if no screen is known yet, OnOpened tries again.
        PrizpusobitObrazovce();

        TextVerze.Text = $"verze {Program.Verze}";
        TlacitkoProtokol.Click += async (_, _) => await UlozitProtokolAsync();
        TlacitkoSlozka.Click += async (_, _) => await OtevritSlozkuAsync();
        TextProtokolu.Text = _zapisnik.Cesta == null
            ? "Protokol se nedaří ukládat na disk; uložte ho prosím tlačítkem vpravo."
            : $"Protokol se průběžně ukládá do {_zapisnik.Cesta}";

        // Neošetřená výjimka v rozhraní jde do protokolu a klientovi se ukáže,
        // místo aby ukončila celý program.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            _zapisnik.Chyba("pád", "Neošetřená výjimka v rozhraní", e.Exception);
            e.Handled = true;
            Nahlasit(e.Exception);
        };

        Zahajit();
    }

    private void PrizpusobitObrazovce()
    {
        if (_velikostDopoctena) return;

        // Falls back to the first screen when no primary screen is reported.
        Screen? obrazovka = Screens.Primary ?? Screens.All.FirstOrDefault();
        if (obrazovka == null)
        {
            _zapisnik.Varovani("okno", "obrazovku zatím nejde zjistit, zkusím to po otevření");
            return;
        }
        _velikostDopoctena = true;

        // WorkingArea is in physical pixels, so dividing by Scaling gives device-independent
        // units. Example: 1920×1040 at 1.5 gives 1280×693.3, so the width stays at 1180 and the
        // height becomes 658.7 (0.95 × 693.3).
        double zvetseni = obrazovka.Scaling > 0 ? obrazovka.Scaling : 1;
        double sirkaPlochy = obrazovka.WorkingArea.Width / zvetseni;
        double vyskaPlochy = obrazovka.WorkingArea.Height / zvetseni;
        Width = Rozmer(VychoziSirka, sirkaPlochy, NejmensiSirka);
        Height = Rozmer(VychoziVyska, vyskaPlochy, NejmensiVyska);
        _zapisnik.Info("okno",
            $"plocha {obrazovka.WorkingArea.Width}×{obrazovka.WorkingArea.Height} px " +
            $"při měřítku {zvetseni:0.##}, okno {Width:0}×{Height:0}");
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Positioning happens only when the constructor could not size the window, so a size set
        // there is not overridden.
        if (_velikostDopoctena) return;

        PrizpusobitObrazovce();
        if (!_velikostDopoctena) return;

        Screen? obrazovka = Screens.Primary ?? Screens.All.FirstOrDefault();
        if (obrazovka != null)
        {
            PixelRect plocha = obrazovka.WorkingArea;
            double zvetseni = obrazovka.Scaling > 0 ? obrazovka.Scaling : 1;
            // Position is in physical pixels, so Width is scaled back before centering: 1920 wide,
            // 1180 at 1.5 is 1770 px, so X = plocha.X + 75.
            Position = new PixelPoint(
                plocha.X + (int)((plocha.Width - Width * zvetseni) / 2),
                plocha.Y + (int)((plocha.Height - Height * zvetseni) / 2));
        }
    }

    /// <summary>
    /// The minimum wins over the cap: with a working area 600 wide the cap is 570, but the result
    /// is 720, wider than the screen.
    /// </summary>
    private static double Rozmer(double chceme, double plocha, double nejmene)
        => Math.Max(Math.Min(chceme, plocha * PodilPlochy), nejmene);

    /// <summary>
    /// Chyba v UI nesmí zůstat ticho: klient vidí hlášku + odkaz na protokol místo mrtvého tlačítka.
    /// </summary>
    private void Nahlasit(Exception ex)
    {
        SelectableTextBlock text = new()
        {
            Text = "Program narazil na nečekanou chybu.\n\n" + ex.Message +
                   "\n\nUložte prosím protokol tlačítkem dole a pošlete ho podpoře." +
                   (_zapisnik.Cesta == null ? "" : $"\nProtokol: {_zapisnik.Cesta}"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        Zobrazit("Chyba", text);
    }

    // ---------------------------------------------------------------------
    // Kroky
    // ---------------------------------------------------------------------

    private void Zahajit()
    {
        // The right side of ??= runs only when the field is null, so the step and its handlers are
        // created once and it keeps its state when the user comes back.
        _krokUvod ??= Vytvorit(new KrokUvod(_zapisnik), krok =>
        {
            krok.Pokracovat += NaPripojeni;
        });
        Zobrazit("Úvod", _krokUvod);
    }

    private void NaPripojeni()
    {
        _krokPripojeni ??= Vytvorit(new KrokPripojeni(_zapisnik, _rucniSlozka), krok =>
        {
            // The task is discarded on purpose; PrihlasitAsync catches its own exceptions and
            // reports them on the step.
            krok.Pokracovat += (instalace, provozy, jmeno, heslo) =>
                _ = PrihlasitAsync(krok, instalace, provozy, jmeno, heslo);
            krok.Zpet += Zahajit;
        });

        // The step was disabled by PrihlasitAsync; after a successful login it stays disabled
        // until the user returns here.
        _krokPripojeni.Zpristupnit(true);
        Zobrazit("Připojení k Septimu", _krokPripojeni);
    }

    private static T Vytvorit<T>(T krok, Action<T> zapojit)
    {
        zapojit(krok);
        return krok;
    }

    private async Task PrihlasitAsync(KrokPripojeni krok, InstalaceSeptimu instalace,
        IReadOnlyList<Provoz> provozy, string jmeno, string heslo)
    {
        // Disabled to stop a second submit during login; each failure path enables it again, but
        // success leaves it disabled.
        krok.Zpristupnit(false);
        _jmeno = jmeno;
        _heslo = heslo;

        try
        {
            // Provozy are handled one after another, and the first failure stops the loop without
            // trying the rest. Each connection is disposed at the end of its iteration.
            foreach (Provoz provoz in provozy)
            {
                // Only the password length is logged, never the password.
                _zapisnik.Info("přihlášení", $"{provoz.Nazev}: {provoz.ConnectionStringProZobrazeni}, " +
                                             $"uživatel {jmeno}, heslo <{heslo.Length} znaků>");
                await using IProvozSpojeni spojeni = await ProvozSpojeni.OtevritAsync(provoz, _zapisnik);

                VysledekPrihlaseni vysledek = await spojeni.PrihlasitAsync(jmeno, heslo);
                if (!vysledek.Uspech)
                {
                    krok.Nahlasit(provoz.Nazev + ": " + vysledek.Detail);
                    krok.Zpristupnit(true);
                    return;
                }
                // Recorded only after the login for this provoz succeeded.
                provoz.PosledniUzivatel = jmeno;

                VysledekOpravneni opravneni = await spojeni.OveritPripravenostAsync();
                if (!opravneni.Smi)
                {
                    krok.Nahlasit($"{provoz.Nazev}: {opravneni.Duvod} {opravneni.CoSTim}");
                    krok.Zpristupnit(true);
                    return;
                }

                // StavEet may be null, which is why the log below prints "nezjištěn" or "?" for
                // unknown values.
                provoz.StavEet = await spojeni.ZjistitStavAsync();
                provoz.EicVDatabazi = provoz.StavEet?.Eic;
                _zapisnik.Info("stav EET", $"{provoz.Nazev}: plugin " +
                    $"{(provoz.StavEet?.PluginAktivni == true ? "aktivní" : provoz.StavEet?.PluginAktivni == false ? "neaktivní" : "nezjištěn")}, " +
                    $"režim {provoz.StavEet?.PopisRezimu ?? "?"}, certifikát {provoz.StavEet?.PopisCertifikatu ?? "?"}");
            }

            _zapisnik.Info("přihlášení", $"Přihlášeno ke {provozy.Count} provozům.");
            NaCertifikat(provozy);
        }
        catch (Exception ex)
        {
            _zapisnik.Chyba("přihlášení", "Připojení selhalo", ex);
            krok.Nahlasit("Připojení k databázi se nepodařilo. Podrobnosti jsou v protokolu dole. " +
                          ex.Message);
            krok.Zpristupnit(true);
        }
    }

    private void NaCertifikat(IReadOnlyList<Provoz> provozy)
    {
        // Compared by reference: a new list from a new login discards the cached step, even if its
        // contents are the same.
        if (_krokCertifikat != null && !ReferenceEquals(_krokCertifikat.Provozy, provozy))
            _krokCertifikat = null;

        _krokCertifikat ??= Vytvorit(new KrokCertifikat(_zapisnik, provozy), krok =>
        {
            krok.Pokracovat += cert => NaNastaveni(provozy, cert);
            krok.Zpet += NaPripojeni;
        });
        Zobrazit("Certifikát", _krokCertifikat);
    }

    private void NaNastaveni(IReadOnlyList<Provoz> provozy, PokladniCertifikat cert)
    {
        // The cached settings step is discarded when either the provozy list or the certificate is
        // a different instance than the ones it was built with.
        if (_zakladNastaveni is var z && z.HasValue
            && (!ReferenceEquals(z.Value.provozy, provozy) || !ReferenceEquals(z.Value.cert, cert)))
            _krokNastaveni = null;
        // OtevritPrihlasene is passed in so the step can open its own logged-in connections with
        // the stored credentials.
        _krokNastaveni ??= Vytvorit(new KrokNastaveni(_zapisnik, provozy, cert, OtevritPrihlasene), krok =>
        {
            krok.Pokracovat += nastaveni => NaZapis(provozy, cert, nastaveni);
            krok.Zpet += () => NaCertifikat(provozy);
        });
        _zakladNastaveni = (provozy, cert);
        Zobrazit("Nastavení evidence", _krokNastaveni);
    }

    private void NaZapis(IReadOnlyList<Provoz> provozy, PokladniCertifikat cert,
        NastaveniKZapisu nastaveni)
    {
        // Unlike the other steps this one is never cached, so each visit starts a fresh write.
        KrokZapisu krokZapisu = new KrokZapisu(_zapisnik, provozy, cert, nastaveni,
            new PrihlaseniKProvozu(_jmeno, _heslo), null);
        // Finishing this step closes the whole window.
        krokZapisu.Hotovo += Close;
        krokZapisu.Zpet += () => NaNastaveni(provozy, cert);
        Zobrazit("Zápis a zkouška", krokZapisu);
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it. On any failure the connection
    /// is disposed here before the exception propagates.
    /// </summary>
    private async Task<IProvozSpojeni> OtevritPrihlasene(Provoz provoz)
    {
        IProvozSpojeni spojeni = await ProvozSpojeni.OtevritAsync(provoz, _zapisnik);
        VysledekPrihlaseni vysledek;
        // A login that throws closes the connection too, before the exception goes on.
        try { vysledek = await spojeni.PrihlasitAsync(_jmeno, _heslo); }
        catch { await spojeni.DisposeAsync(); throw; }
        if (!vysledek.Uspech)
        {
            await spojeni.DisposeAsync();
            // A failed login with no detail still produces a message.
            throw new InvalidOperationException(vysledek.Detail ?? "Přihlášení selhalo.");
        }
        return spojeni;
    }

    private void Zobrazit(string nazevKroku, Control obsah)
    {
        // Posting to the UI thread lets this be called from async continuations. From the
        // constructor it queues the change rather than running it at once. Obsah always ends up
        // with exactly one child.
        Dispatcher.UIThread.Post(() =>
        {
            PodnadpisKroku.Text = nazevKroku;
            Obsah.Children.Clear();
            Obsah.Children.Add(obsah);
        });
    }

    // ---------------------------------------------------------------------
    // Protokol
    // ---------------------------------------------------------------------

    private async Task OtevritSlozkuAsync()
    {
        // Returns null when Cesta is null, meaning the log is not on disk, so there is nothing to
        // open.
        string? slozka = System.IO.Path.GetDirectoryName(_zapisnik.Cesta);
        if (string.IsNullOrEmpty(slozka)) return;
        try { await Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(slozka)); }
        catch (Exception ex) { _zapisnik.Varovani("protokol", "složku se nepodařilo otevřít: " + ex.Message); }
    }

    private async Task UlozitProtokolAsync()
    {
        FilePickerSaveOptions volby = new()
        {
            Title = "Uložit protokol pro podporu",
            SuggestedFileName = $"nastaveni-eet-{DateTime.Now:yyyyMMdd-HHmm}.txt",
            DefaultExtension = "txt"
        };
        // Null when the user cancels the dialog.
        IStorageFile? soubor = await StorageProvider.SaveFilePickerAsync(volby);
        if (soubor == null) return;
        await using Stream proud = await soubor.OpenWriteAsync();
        await using StreamWriter zapis = new(proud);
        // Writes the whole in-memory log, so this works even when the log could not be saved to
        // disk.
        await zapis.WriteAsync(_zapisnik.Vse());
        _zapisnik.Info("protokol", $"Uložen do {soubor.Name}");
    }
}
