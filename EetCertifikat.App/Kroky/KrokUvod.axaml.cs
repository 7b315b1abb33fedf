using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using EetCertifikat.Core.Zpravy;

namespace EetCertifikat.App.Kroky;

/// <summary>
/// Úvod průvodce. Ukazuje, co je třeba si připravit na portálu Finanční správy, a nabízí její
/// návody. Průvodce je jen zprostředkovatel: návody otevírá v prohlížeči, nikde v nich nikoho
/// nepřihlašuje a hesla k portálu nevidí.
/// </summary>
public partial class KrokUvod : UserControl
{
    /// <summary>Adresa portálu, kterou otevírá tlačítko a která se ukazuje i k ručnímu opsání.</summary>
    public const string Portal = "https://www.mojedane.cz";

    private readonly Zapisnik _zapisnik;

    /// <summary>Čtyři návody Finanční správy v pořadí, ve kterém se mají také provést.
    /// Poslední nevede do portálu, ale do seznamu odpovědí, kde se leccos najde.</summary>
    private static readonly (string Nazev, string Url)[] Navody =
    [
        ("1. Aktivace elektronické evidence tržeb",
            "https://podpora.mojedane.gov.cz/cs/seznam-okruhu/elektronicka-evidence-trzeb-2-0/jak-aktivuji-elektronickou-evidenci-trze-4762"),
        ("2. Založení evidenční jednotky",
            "https://podpora.mojedane.gov.cz/cs/seznam-okruhu/elektronicka-evidence-trzeb-2-0/jak-zalozim-evidencni-jednotku-4764"),
        ("3. Vygenerování pokladního certifikátu",
            "https://podpora.mojedane.gov.cz/cs/seznam-okruhu/elektronicka-evidence-trzeb-2-0/pokladni-certifikaty/jak-vygeneruji-pokladni-certifikat_-2-4771"),
        ("Otázky a odpovědi k EET",
            "https://app.fs.gov.cz/dotazy-verejnosti/dotaz/kategorie/EET"),
    ];

    /// <summary>Zastávky schématu, každá na dva řádky; poslední patří téhle aplikaci.</summary>
    private static readonly string[][] Zastavky =
    [
        ["Přihlášení", "do DIS+"],
        ["Aktivace", "evidence tržeb"],
        ["Evidenční", "jednotka"],
        ["Pokladní", "certifikát"],
        ["Nastavení EET", "pro Lanrivan"],
    ];

    public event Action? Pokracovat;

    /// <summary>
    /// The parameterless constructor uses an in-memory log, so the control can also be created
    /// without a log being supplied.
    /// </summary>
    public KrokUvod() : this(Zapisnik.DoPameti()) { }

    public KrokUvod(Zapisnik zapisnik)
    {
        _zapisnik = zapisnik;
        InitializeComponent();

        NadpisKontroly.Text = "Po 1. 1. 2027 nastavení zkontrolujte";

        TextOdkazu.Text = Portal;
        MistoSchematu.Content = Schema();

        // Odkazy se staví za běhu z pole návodů, takže jejich pořadí je v jediném místě.
        foreach (var (nazev, url) in Navody)
            SeznamOdkazu.Children.Add(Odkaz(nazev, url));

        // The step itself does not move the wizard on; it only raises the event for whoever
        // listens to it.
        TlacitkoZacit.Click += (_, _) => Pokracovat?.Invoke();

        TlacitkoPortal.Click += async (_, _) => await OtevritAsync(Portal);
    }

    /// <summary>
    /// Schéma celé cesty v jednom řádku: zastávky na portálu, poslední zastávka v téhle aplikaci
    /// a pod nimi pásma, která ukazují, kde se která část dělá.
    /// </summary>
    private static Control Schema()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*,Auto,*,Auto,*,Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
        };

        // Column of stop i is i * 2, so the five stops take the even columns 0, 2, 4, 6, 8 of the
        // nine-column grid and the arrows take the odd columns between them. Adding a stop means
        // adding two column definitions, or the last stop lands outside the grid.
        for (int i = 0; i < Zastavky.Length; i++)
        {
            // Only the last stop is marked as ours, so it is the only one drawn green.
            bool nase = i == Zastavky.Length - 1;
            var k = Krabice(Zastavky[i], nase);
            Grid.SetColumn(k, i * 2);
            grid.Children.Add(k);

            if (i == 0) continue;
            var sipka = new TextBlock
            {
                Text = "→", Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0),
            };
            // The arrow for stop i goes to column i * 2 - 1, just left of it; stop 0 has no arrow,
            // hence the skip above.
            Grid.SetColumn(sipka, i * 2 - 1);
            grid.Children.Add(sipka);
        }

        // Portál pokrývá první čtyři zastávky i se šipkami mezi nimi, aplikace tu poslední.
        grid.Children.Add(Pasmo("portál MOJE daně", 0, 7));
        grid.Children.Add(Pasmo("tahle aplikace", 8, 1));
        return grid;
    }

    /// <summary>Jedna zastávka schématu; ta naše je zelená.</summary>
    private static Control Krabice(string[] radky, bool nase)
    {
        var sloupec = new StackPanel();
        foreach (var radek in radky)
            sloupec.Children.Add(new TextBlock
            {
                Text = radek, FontSize = 12, TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            });
        return new Border
        {
            Background = new SolidColorBrush(Color.Parse(nase ? "#e9f6ee" : "#eef3fa")),
            BorderBrush = new SolidColorBrush(Color.Parse(nase ? "#9ccfb0" : "#d7dce3")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 10, 8, 10),
            Child = sloupec,
        };
    }

    /// <summary>Pásmo pod zastávkami: linka a pod ní popis, kde se ty zastávky dělají.</summary>
    private static Control Pasmo(string popis, int sloupec, int sirka)
    {
        var sl = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        sl.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#d7dce3")),
            BorderThickness = new Thickness(0, 1, 0, 0),
        });
        sl.Children.Add(new TextBlock
        {
            Text = popis, FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")),
            TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 3, 0, 0),
        });
        // Both bands use row 1 of the grid; the stops and arrows never set a row and so stay in
        // row 0.
        Grid.SetRow(sl, 1);
        Grid.SetColumn(sl, sloupec);
        Grid.SetColumnSpan(sl, sirka);
        return sl;
    }

    /// <summary>Odkaz podtržený jako v prohlížeči.</summary>
    private Control Odkaz(string nazev, string url)
    {
        var tlacitko = new Button
        {
            Content = new TextBlock
            {
                Text = nazev, TextDecorations = TextDecorations.Underline,
                Foreground = new SolidColorBrush(Color.Parse("#1a4a8a")),
                TextWrapping = TextWrapping.Wrap,
            },
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        tlacitko.Click += async (_, _) => await OtevritAsync(url);
        return tlacitko;
    }

    /// <summary>
    /// Otevře adresu ve výchozím prohlížeči. Když se to nepodaří, ukáže adresu k ručnímu otevření.
    /// Nikdy se nic nepřihlašuje a nikdy se nic nenačítá; průvodce jen otevře prohlížeč.
    /// </summary>
    private async Task OtevritAsync(string url)
    {
        // Without a top level there is no launcher, so nothing is opened and no error is shown
        // either.
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        // The old error is hidden first so that a successful open does not leave a message from an
        // earlier failed attempt.
        TextChyby.IsVisible = false;
        try
        {
            _zapisnik.Info("úvod", $"otevírám {url}");
            // A false result and a thrown exception, such as a malformed address in the Uri
            // constructor, both end in the same message with the address to open by hand.
            if (await top.Launcher.LaunchUriAsync(new Uri(url))) return;
            Nahlasit(url, "prohlížeč se neotevřel");
        }
        catch (Exception ex)
        {
            Nahlasit(url, ex.Message);
        }
    }

    private void Nahlasit(string url, string duvod)
    {
        _zapisnik.Varovani("úvod", $"{url} se nepodařilo otevřít: {duvod}");
        // The message repeats the address, so the user can still copy it when the browser cannot
        // be started.
        TextChyby.Text = $"Stránku se nepodařilo otevřít. Zkopírujte si prosím adresu a otevřete ji ručně: {url}";
        TextChyby.IsVisible = true;
    }
}
