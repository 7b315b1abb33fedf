/*
 * Lets the user pick a PKCS#12 certificate file and enter its password, then opens it at once and
 * shows its details and check results before the wizard moves on. The constructor wires the
 * buttons and the password box. Picking a file stores `_cesta`, and `Prepocitat` enables opening
 * only when both a path and a password exist. `Otevrit` loads `_cert`, then `Vypsat` fills the
 * details grid and `Zkontrolovat` runs the checks, colours the verdict and decides whether Dál is
 * enabled. `Pokracovat` receives the certificate opened most recently; each `Provoz` status is
 * summarised once at construction.
 */
using System.Security.Cryptography.X509Certificates;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using EetCertifikat.Core.Certifikat;
using EetCertifikat.Core.Prostredi;
using EetCertifikat.Core.Zpravy;

namespace EetCertifikat.App.Kroky;

/// <summary>
/// Krok s certifikátem: vybrat soubor .p12 a zadat heslo.
///
/// Načtení se provádí už tady, a ne až po klepnutí na <i> Dál</i>: uživatel tak hned
/// uvidí u svého certifikátu, komu je vydán a kdy končí platnost, a rovnou mu
/// případné potíže ukáže smyslelně, místo aby čekal na další krok.
/// </summary>
public partial class KrokCertifikat : UserControl
{
    private readonly Zapisnik _zapisnik;
    private readonly IReadOnlyList<Provoz> _provozy;
    /// <summary>
    /// Stays null until the picker returns a file with a local path. A cancelled pick keeps the
    /// previous path.
    /// </summary>
    private string? _cesta;
    /// <summary>
    /// Holds the last certificate that opened without an exception. A failed open throws before the
    /// assignment, so the old value stays, but Otevrit has already hidden Dál.
    /// </summary>
    private PokladniCertifikat? _cert;

    public IReadOnlyList<Provoz> Provozy => _provozy;

    public event Action? Zpet;

    /// <summary>
    /// Volá se s certifikátem dál.
    /// </summary>
    public event Action<PokladniCertifikat>? Pokracovat;

    /// <summary>
    /// Parameterless constructor with an in-memory log and no operations, so the status frame stays
    /// hidden.
    /// </summary>
    public KrokCertifikat() : this(Zapisnik.DoPameti(), Array.Empty<Provoz>()) { }

    public KrokCertifikat(Zapisnik zapisnik, IReadOnlyList<Provoz> provozy)
    {
        _zapisnik = zapisnik;
        _provozy = provozy;

        InitializeComponent();

        TlacitkoSoubor.Click += async (_, _) => await VybratSouborAsync();
        TlacitkoZpet.Click += (_, _) => Zpet?.Invoke();
        TlacitkoOtevrit.Click += (_, _) => Otevrit();
        TlacitkoDal.Click += (_, _) =>
        {
            // Dál only becomes visible after a successful open, and the null check also keeps
            // `Pokracovat` from firing without a certificate.
            if (_cert is not null) Pokracovat?.Invoke(_cert);
        };

        PoleHeslo.TextChanged += (_, _) => Prepocitat();
        PoleHeslo.KeyDown += (_, e) =>
        {
            // Enter respects the same enable rule as the button, so Otevrit never runs without a
            // chosen path or with an empty password.
            if (e.Key == Key.Enter && TlacitkoOtevrit.IsEnabled) Otevrit();
        };

        ShrnoutStav();
    }

    /// <summary>
    /// Pod nadpisem krátce řekne, co už je uložené — aby aplikace uměla říct
    /// „certifikát je nahraný" a uživatel věděl, že se od něj nezačíná.
    /// </summary>
    private void ShrnoutStav()
    {
        // With no operations, `RamStavu` stays hidden.
        if (_provozy.Count == 0) return;

        foreach (var provoz in _provozy)
        {
            PanelStavu.Children.Add(new TextBlock
            {
                Text         = PopsatStav(provoz),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        RamStavu.IsVisible = true;
    }

    private static string PopsatStav(Provoz provoz)
    {
        // The checks run in order: unknown status, then plugin off, then missing certificate, else
        // the existing certificate is described. For example, plugin on and no certificate gives
        // the third message.
        var stav = provoz.StavEet;
        if (stav is null) return provoz.Nazev + ": stav EET se nepodařilo zjistit.";
        if (stav.PluginAktivni == false) return provoz.Nazev + ": plugin EET 2.0 zatím není zapnutý — nastavujete poprvé.";
        if (!stav.MaCertifikat)          return provoz.Nazev + ": plugin je zapnutý, ale certifikát zatím chybí.";
        return provoz.Nazev + ": už je nahraný certifikát " + stav.PopisCertifikatu + ". Nahrání ho přepíše.";
    }

    // .p12 / PKCS#12 — standardizovaný formát svazku certifikátu a privátního klíče.
    private static FilePickerFileType TypCertifikatu => new("Pokladní certifikát")
    {
        Patterns               = ["*.p12", "*.P12", "*.pfx", "*.PFX"],
        MimeTypes              = ["application/x-pkcs12"],
        AppleUniformTypeIdentifiers = ["com.rsa.pkcs-12"],
    };

    /// <summary>
    /// Offered as a second filter, so a certificate with another extension can still be chosen;
    /// opening the file decides whether it is usable.
    /// </summary>
    private static FilePickerFileType VsechnySoubory => new("Všechny soubory")
    {
        Patterns  = ["*"],
        MimeTypes = ["*/*"],
    };

    private async Task VybratSouborAsync()
    {
        // A control not attached to a window has no top level, and the click does nothing.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;

        var vyber = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title          = "Vyberte stažený certifikát",
            AllowMultiple  = false,
            FileTypeFilter = [TypCertifikatu, VsechnySoubory],
        });

        // Cancelling yields no file and returns early.
        var soubor = vyber.FirstOrDefault();
        if (soubor is null) return;

        // Storage items without a file-system path are ignored, because opening needs a path.
        var cesta = soubor.TryGetLocalPath();
        if (cesta is null) return;

        _cesta          = cesta;
        PoleSoubor.Text = cesta;

        // Only the file name and size are logged, not the full path.
        _zapisnik.Info("certifikát", $"Vybrán soubor {Path.GetFileName(cesta)} ({new FileInfo(cesta).Length} B)");

        Prepocitat();
        // Focus moves to the password so the user can type it and press Enter.
        PoleHeslo.Focus();
    }

    /// <summary>
    /// A password of only spaces still counts as filled in.
    /// </summary>
    private void Prepocitat()
        => TlacitkoOtevrit.IsEnabled = _cesta is not null && !string.IsNullOrEmpty(PoleHeslo.Text);

    private void Otevrit()
    {
        // Earlier results and errors are hidden first, so a failed open never leaves the previous
        // certificate's details on screen.
        TextChyby.IsVisible    = false;
        PanelVysledku.IsVisible = false;
        TlacitkoDal.IsVisible  = false;

        try
        {
            // The password text is non-null and non-empty here because the open button requires
            // it, and only its length is logged.
            _zapisnik.Info("certifikát", $"Otevírám, heslo <{PoleHeslo.Text!.Length} znaků>");
            _cert = PokladniCertifikat.OtevritSoubor(_cesta!, PoleHeslo.Text);
        }
        catch (CertifikatException ex)
        {
            _zapisnik.Varovani("certifikát", "Nepodařilo se otevřít: " + ex.Message);
            // The certificate error message is shown, followed by its advice text when there is
            // one.
            Nahlasit(ex.CoSTim is null ? ex.Message : ex.Message + " " + ex.CoSTim);
            return;
        }
        catch (Exception ex)
        {
            // Any other failure is logged with the full exception and reported with its message.
            _zapisnik.Chyba("certifikát", "Nečekaná chyba při otevírání", ex);
            Nahlasit("Soubor se nepodařilo otevřít. " + ex.Message);
            return;
        }

        _zapisnik.Info("certifikát",
            $"EIC {_cert.Eic}, platnost do {_cert.PlatnyDo:d}, klíč {_cert.VelikostKlice} b, " +
            $"sériové číslo {_cert.SerioveCislo}");

        Vypsat(_cert);
        Zkontrolovat(_cert);

        PanelVysledku.IsVisible = true;
        // <i> Dál</i> je povolené jen tehdy, když nebrání žádná <b> chyba</b>; při
        // varování smí uživatel pokračovat a rozhodl se sám.
        TlacitkoDal.IsVisible = true;
    }

    private void Nahlasit(string text)
    {
        TextChyby.Text      = text;
        TextChyby.IsVisible = true;
    }

    /// <summary>Čísla, která <i> uživatel</i> nejspíš chce vidět — zbytek se vejde do kontroly.</summary>
    private void Vypsat(PokladniCertifikat cert)
    {
        // Rows and children are both cleared, so opening again replaces the grid instead of
        // appending to it.
        MrizkaUdaju.Children.Clear();
        MrizkaUdaju.RowDefinitions.Clear();

        void Pridat(string nazev, string hodnota)
        {
            // The new row index is the current row count; for example, the third call uses row 2.
            var radek = MrizkaUdaju.RowDefinitions.Count;
            MrizkaUdaju.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            var popis = new TextBlock
            {
                Text       = nazev,
                Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")),
                FontSize   = 13,
            };
            Grid.SetRow(popis, radek);
            MrizkaUdaju.Children.Add(popis);

            // A selectable block, so values such as the serial number can be copied.
            var cislo = new SelectableTextBlock { Text = hodnota, FontSize = 13, TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(cislo, radek);
            Grid.SetColumn(cislo, 1);
            MrizkaUdaju.Children.Add(cislo);
        }

        Pridat("EIC poplatníka", cert.Eic);
        Pridat("Platí do", $"{cert.PlatnyDo:d} ({cert.DnuDoKoncePlatnosti} dnů)");
        Pridat("Vydal",    Zkratit(cert.Vydavatel));
        Pridat("Sériové číslo", cert.SerioveCislo);
        Pridat("Klíč", $"RSA {cert.VelikostKlice} bitů");
    }

    /// <summary>
    /// Takes the first CN component of a distinguished name, for example "C=CZ, O=X, CN=Y" gives
    /// "Y". Without a CN, the whole string is returned.
    /// </summary>
    private static string Zkratit(string dn) =>
        dn.Split(',').Select(c => c.Trim())
          .FirstOrDefault(c => c.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
          ?[3..] ?? dn;

    private void Zkontrolovat(PokladniCertifikat cert)
    {
        // EIC z databáze má smysl porovnávat jen tehdy, když se nastavuje jen <i> jeden</i>
        // provoz.
        var ocekavany = _provozy.Count == 1 ? _provozy[0].EicVDatabazi : null;

        // Without exactly one operation the expected EIC is null, and the result's `Nalezy` are
        // checked without that comparison.
        var vysledek = KontrolaCertifikatu.Zkontrolovat(cert, ocekavany);

        var bloky = new List<Control>();
        foreach (var nalez in vysledek.Nalezy)
        {
            _zapisnik.Info("kontrola", $"{nalez.Zavaznost}: {nalez.Nazev} — {nalez.Hlaska}");

            var blok = new StackPanel { Spacing = 1 };
            blok.Children.Add(new TextBlock
            {
                Text         = Znak(nalez.Zavaznost) + "  " + nalez.Hlaska,
                TextWrapping = TextWrapping.Wrap,
            });
            // When a finding carries advice, it appears as a smaller, indented grey line under the
            // finding.
            if (nalez.CoSTim is { } coSTim)
            {
                blok.Children.Add(new TextBlock
                {
                    Text         = coSTim,
                    Margin       = new Thickness(24, 0, 0, 0),
                    FontSize     = 12,
                    Foreground   = new SolidColorBrush(Color.Parse("#5f6b7a")),
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            bloky.Add(blok);
        }
        // The list is replaced on every check, so findings from an earlier certificate do not
        // remain.
        SeznamNalezu.ItemsSource = bloky;

        // Arms are tried in order, so an error outranks a warning when both flags are set.
        var (pozadi, verdikt) = vysledek switch
        {
            { JeChyba: true }      => ("#fdeceb", "Certifikát použít nejde"),
            { JeVarovani: true }   => ("#fff6e0", "Certifikát jsme načetli, ale něco je potřeba zvážit"),
            _                      => ("#e9f6ee", "Certifikát jsme načetli a je v pořádku"),
        };

        RamVysledku.Background = new SolidColorBrush(Color.Parse(pozadi));
        TextVysledku.Text      = verdikt;
        // Dál is already visible after a successful open; this decides whether it can be clicked.
        TlacitkoDal.IsEnabled  = vysledek.LzeZapsat;

        // When writing is not allowed, the error text also asks the user to fix the listed
        // findings.
        if (!vysledek.LzeZapsat)
            Nahlasit("S tímhle certifikátem nemá smysl pokračovat — opravte prosím, co je vypsáno výše.");
    }

    /// <summary>
    /// Any severity other than error or warning gets the check mark.
    /// </summary>
    private static string Znak(Zavaznost z) => z switch
    {
        Zavaznost.Chyba    => "❌",
        Zavaznost.Varovani => "⚠️",
        _                  => "✅",
    };
}
