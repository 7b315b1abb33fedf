/*
 * Builds the plugin section of the wizard from the plugin configuration stored in the database and
 * writes the user's choices back into it. Nacist parses the JSON and logs its state. Prvky then
 * yields the section's controls and keeps the tip checkbox and interval combo box in fields.
 * Prehled reads those fields for a summary, and Sestavit copies them, together with the fixed
 * sending side and start date, into the configuration and asks it for the resulting row. The
 * controls exist only once Prvky has been enumerated as far as each of them.
 */
namespace EetCertifikat.App.Kroky;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using EetCertifikat.Core.Nastaveni;
using EetCertifikat.Core.Zpravy;

/// <summary>
/// Sekce Plugin průvodce.
/// </summary>
public sealed class PluginNastaveni
{
    /// <summary>
    /// Index-aligned with IntervalPopisky: the combo box shows the label at index i and saves the
    /// value at index i, so both arrays must keep the same length and order.
    /// </summary>
    private static readonly string[] IntervalHodnoty = ["", "0", "10", "30", "60", "300"];

    private static readonly string[] IntervalPopisky =
        ["— výchozí (10 vteřin) —", "Vypnuto – na pozadí se neodesílá", "Každých 10 vteřin",
         "Každých 30 vteřin", "Každou minutu", "Každých 5 minut"];

    private readonly KonfiguracePluginu _konfigurace;
    private readonly Zapisnik _zapisnik;
    private CheckBox? _spropitne;
    private ComboBox? _interval;

    public PluginNastaveni(KonfiguracePluginu konfigurace, Zapisnik zapisnik)
    {
        _konfigurace = konfigurace;
        _zapisnik = zapisnik;
    }

    /// <summary>
    /// An unreadable configuration is reported as a warning and skips the foreign-key message.
    /// Foreign keys are only listed when the JSON could be read.
    /// </summary>
    public static PluginNastaveni Nacist(string json, Zapisnik zapisnik)
    {
        var konfigurace = KonfiguracePluginu.Precist(json);
        if (konfigurace.Necitelna)
        {
            zapisnik.Varovani("plugin", "Konfigurace pluginu v databázi nejde přečíst.");
        }
        else if (konfigurace.CiziKlice.Count > 0)
        {
            zapisnik.Info("plugin", "zachovávám cizí položky: " + string.Join(", ", konfigurace.CiziKlice));
        }
        return new PluginNastaveni(konfigurace, zapisnik);
    }

    /// <summary>
    /// Lazy iterator: the checkbox and combo box fields are assigned only when enumeration reaches
    /// them, and the origin warning is logged again on every enumeration.
    /// </summary>
    public IEnumerable<Control> Prvky()
    {
        if (_konfigurace.Necitelna)
        {
            yield return Hlaska(
                "Konfigurace pluginu v databázi je poškozená a nejde přečíst. Uložením se přepíše tím, co nastavíte níže.");
        }

        _spropitne = new CheckBox { Content = "Zahrnout spropitné do evidované tržby", IsChecked = _konfigurace.Spropitne };
        yield return Obal(_spropitne,
            "Výchozí stav je nezahrnovat. Zapíná se jen tam, kde se spropitné účtuje jako součást tržby.");

        var strana = new StackPanel { Spacing = 4 };
        strana.Children.Add(new SelectableTextBlock { Text = "Konsolidovaná databáze odesílá za všechny", FontWeight = FontWeight.SemiBold });
        // The section offers no choice of sending side, because Sestavit always sets the
        // consolidated side. A stored origin setting is therefore announced here before it gets
        // overwritten.
        if (_konfigurace.Strana == StranaOdesilani.Puvodni)
        {
            _zapisnik.Varovani("plugin", "v konfiguraci je sendingSide=origin, uložením se přepíše na consolidated");
            strana.Children.Add(new TextBlock
            {
                Text = "Pozor: v databázi je teď nastaveno, že si každá vzdálená databáze odesílá svoje " +
                    "záznamy. Uložením se to přepíše. Pokud to tak má zůstat, zavolejte prosím podporu " +
                    "dřív, než budete pokračovat.",
                FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#8a5a00")), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
        }
        yield return Obal(strana,
            "Nastavuje průvodce; vybírat se nedá. Když je v jedné databázi víc provozů s různými " +
            "poplatníky, nebo máte vzdálené databáze, které mají odesílat samy, zavolejte prosím " +
            "podporu — takové nastavení průvodce neumí a dělá se ručně.",
            "Kde běží odesílání");

        // A stored interval missing from IntervalHodnoty, for example "15", gives IndexOf -1,
        // which Math.Max turns into 0. Saving without touching the box then writes
        // IntervalHodnoty[0] instead of "15".
        _interval = new ComboBox
        {
            ItemsSource = IntervalPopisky,
            SelectedIndex = Math.Max(0, Array.IndexOf(IntervalHodnoty, _konfigurace.Interval)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        yield return Obal(_interval,
            "Po jaké době se zkouší odeslat, co zůstalo neodeslané. Výchozí je 10 vteřin.",
            "Interval opakování");
        // The date is shown from KatalogParametru.DatumZahajeniText; Sestavit saves
        // KatalogParametru.DatumZahajeni.
        yield return Obal(new SelectableTextBlock { Text = KatalogParametru.DatumZahajeniText, FontWeight = FontWeight.SemiBold },
            "Datum zahájení evidence. Nastavuje průvodce a měnit se nedá; do tohoto dne plugin " +
            "žádnou tržbu neodešle.",
            "Začátek evidence");
        yield return Obal(new SelectableTextBlock { Text = _konfigurace.KlientskaAplikace ?? "zatím nenastaveno" },
            "Zapisuje si ji sama odesílací služba při registraci, ručně se nenastavuje.", "Odesílající aplikace");

        if (_konfigurace.CiziKlice.Count > 0)
        {
            yield return Hlaska("V konfiguraci jsou i položky, které tahle aplikace nemění: " +
                string.Join(", ", _konfigurace.CiziKlice) + ". Zůstanou beze změny.");
        }
    }

    /// <summary>
    /// Yields nothing until Prvky has created the checkbox, so a summary requested before the
    /// section was shown stays empty.
    /// </summary>
    public IEnumerable<(string Vec, string Nastaveni)> Prehled()
    {
        if (_spropitne == null) yield break;
        yield return ("Spropitné v evidované tržbě", _spropitne.IsChecked == true ? "zahrnout" : "nezahrnovat");
        yield return ("Kde běží odesílání", "Konsolidovaná databáze odesílá za všechny");
        yield return ("Odesílání na pozadí", _interval?.SelectedItem?.ToString() ?? "—");
        yield return ("Začátek evidence", KatalogParametru.DatumZahajeniText);
    }

    /// <summary>
    /// Can run even if Prvky was never enumerated: a missing checkbox saves the tip as not
    /// included, and a missing combo box saves index 0. The sending side and start date are set on
    /// every call, whatever is stored. Chyba is always null here. A non-null row is logged as a
    /// change and returned to the caller.
    /// </summary>
    public (string? Radek, string? Chyba) Sestavit()
    {
        _konfigurace.NastavitSpropitne(_spropitne?.IsChecked == true);
        _konfigurace.NastavitKonsolidovanou();
        _konfigurace.NastavitInterval(IntervalHodnoty[Math.Max(0, _interval?.SelectedIndex ?? 0)]);
        // The start date is stored in ISO form, e.g. 2025-01-01, independent of the current
        // culture.
        _konfigurace.NastavitOdkdy(KatalogParametru.DatumZahajeni.ToString("yyyy-MM-dd"));

        var radek = _konfigurace.Sestavit();
        if (radek != null)
        {
            _zapisnik.Info("plugin", "konfigurace se změnila");
        }
        return (radek, null);
    }

    /// <summary>
    /// Tinted notice box used for the unreadable-configuration and foreign-key messages.
    /// </summary>
    private static Control Hlaska(string text) =>
        new Border
        {
            Background = new SolidColorBrush(Color.Parse("#fff6e0")),
            CornerRadius = new CornerRadius(6),
            Padding = new Avalonia.Thickness(12, 10),
            Child = new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12 },
        };

    /// <summary>
    /// Stacks an optional bold title, the control and a grey wrapped description into one column.
    /// Without nazev the control sits directly at the top.
    /// </summary>
    private static Control Obal(Control prvek, string popis, string? nazev = null)
    {
        var sloupec = new StackPanel { Spacing = 4 };
        if (nazev != null)
        {
            sloupec.Children.Add(new TextBlock { Text = nazev, FontWeight = FontWeight.SemiBold, FontSize = 13 });
        }
        sloupec.Children.Add(prvek);
        sloupec.Children.Add(new TextBlock
        {
            Text = popis, FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        return sloupec;
    }
}
