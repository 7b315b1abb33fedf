using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using EetCertifikat.Core.Nastaveni;

namespace EetCertifikat.App.Kroky;

// Jedna otázka ve formuláři nastavení: název parametru, ovladač k vyplnění a poznámky k němu.
// Pole, ke kterým v databázi patří číselník, se vyplňují výběrem ze seznamu. Pole s pevnou
// hodnotou je vidět, ale nedá se tu změnit.
public sealed class PoleParametru
{
    private readonly DefiniceParametru _definice;
    private readonly Control _ovladac;
    private readonly Func<string?> _precti;
    private readonly StackPanel _obal;
    private readonly TextBlock _duvodVypnuti;
    // Co se vkládá do formuláře: obal s názvem a ovladačem, nebo mřížka, která k němu přidá
    // sloupec s poznámkami.
    private Control _prvek;
    // U výběru z číselníku: volby nabídky, aby do ní šlo za běhu přidat další položku.
    private readonly List<PolozkaSeznamu>? _volby;
    private readonly ComboBox? _vyber;
    private bool _povoleno = true;

    // Pod touto šířkou se poznámky přesunou z pravého sloupce pod pole.
    private const double NejmensiProDvaSloupce = 560;

    private PoleParametru(DefiniceParametru definice, StackPanel obal, Control ovladac, TextBlock duvodVypnuti,
        Func<string?> precti, string? puvodni, List<PolozkaSeznamu>? volby = null, ComboBox? vyber = null)
    {
        _definice = definice;
        _obal = obal;
        _ovladac = ovladac;
        _duvodVypnuti = duvodVypnuti;
        _precti = precti;
        _puvodni = puvodni;
        _volby = volby;
        _vyber = vyber;
        _prvek = obal;
    }

    // Prvek, který se má vložit do formuláře: samotný obal, nebo mřížka s obalem a poznámkami.
    public Control Prvek => _prvek;

    // Bez poznámek se vkládá samotný obal. Jinak vznikne mřížka se dvěma sloupci: vlevo obal,
    // vpravo poznámky. Při šířce pod NejmensiProDvaSloupce jdou poznámky pod obal.
    private void Rozlozit(StackPanel levy, StackPanel pravy)
    {
        // With no notes, the grid is skipped and the wrapper panel itself is what goes into the
        // form.
        if (pravy.Children.Count == 0) { _prvek = levy; return; }
        var radky = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 18
        };
        radky.Children.Add(levy);
        radky.Children.Add(pravy);
        bool? uzke = null;
        Action<double> poSirce = sirka =>
        {
            // Before the first layout the width is 0. That counts as wide, so the notes start in
            // the right-hand column.
            bool uzkeTed = sirka > 0 && sirka < NejmensiProDvaSloupce;
            // uzke starts as null, so the first call always places the notes. Later calls only
            // move them when the narrow/wide state actually flips, not on every resize.
            if (uzke == uzkeTed) return;
            uzke = uzkeTed;
            Grid.SetColumn(pravy, uzkeTed ? 0 : 1);
            Grid.SetRow(pravy, uzkeTed ? 1 : 0);
            Grid.SetColumnSpan(pravy, uzkeTed ? 2 : 1);
            Grid.SetColumnSpan(levy, uzkeTed ? 2 : 1);
            pravy.Margin = new Thickness(0, uzkeTed ? 4 : 0, 0, 0);
        };
        // Places the notes once now, so the grid is laid out correctly before any SizeChanged
        // arrives.
        poSirce(0);
        radky.SizeChanged += (_, sirka) => poSirce(sirka.NewSize.Width);
        Grid.SetColumn(levy, 0);
        Grid.SetRow(levy, 0);
        _prvek = radky;
    }

    // Klíč parametru.
    public string Polozka => _definice.Klic2;

    public DefiniceParametru Definice => _definice;

    // Co je vyplněno.
    public string? Hodnota => _precti();

    // Co je vyplněno, jak to uživatel vidí: u nabídek popisek volby, ne hodnota.
    public string Zobrazeno => _ovladac switch
    {
        // Bez výběru zůstává uložená hodnota, která v nabídce není; ukáže se ta.
        ComboBox box => box.SelectedItem?.ToString() ?? Hodnota ?? Nic,
        CheckBox zaskrt => zaskrt.IsChecked == true ? "ano" : "ne",
        TextBox pole => string.IsNullOrWhiteSpace(pole.Text) ? Nic : pole.Text.Trim(),
        DropDownButton tlacitko => tlacitko.Content?.ToString() ?? Nic,
        // Nabídka s popisky: obal s nabídkou a polem pro jinou hodnotu, viditelným jen u ní.
        StackPanel { Children: [ComboBox nabidka, TextBox jina, ..] } =>
            jina.IsVisible ? (string.IsNullOrWhiteSpace(jina.Text) ? Nic : jina.Text.Trim()) : nabidka.SelectedItem?.ToString() ?? Nic,
        _ => string.IsNullOrWhiteSpace(Hodnota) ? Nic : Hodnota!
    };

    // S čím se hodnota porovnává, když se zjišťuje změna.
    private readonly string? _puvodni;

    // Uživatel hodnotu změnil oproti tomu, co je v databázi.
    public bool Zmeneno => _povoleno && (Hodnota ?? "") != (_puvodni ?? "");

    // Po každé změně pole.
    public event Action? PoZmene;

    // Co je s polem špatně; null, když tvar sedí nebo je pole vypnuté.
    public string? Chyba => _povoleno && !_definice.TvarSedi(Hodnota)
        ? $"{_definice.Nazev}: nesprávný tvar." + (_definice.NapovedaKTvaru is null ? "" : $" {_definice.NapovedaKTvaru}")
        : null;

    // Zapne nebo vypne pole; u vypnutého ukáže důvod, pokud je zadán. Vypnuté pole se nikdy
    // nepočítá jako změněné ani chybné.
    public void Povolit(bool povoleno, string? duvod = null)
    {
        // Only the control is disabled. The title and notes stay readable.
        _povoleno = povoleno;
        _ovladac.IsEnabled = povoleno;
        _duvodVypnuti.Text = duvod ?? "";
        // The reason is shown only when the field is disabled and a non-empty reason was given.
        _duvodVypnuti.IsVisible = !povoleno && !string.IsNullOrEmpty(duvod);
    }

    private const string Nic = "— nenastaveno —";

    // Přidá do nabídky číselníku položku za běhu a případně ji vybere. Bez nabídky, nebo když
    // položka se stejným klíčem už v nabídce je, nedělá nic.
    public void Pridat(PolozkaSeznamu polozka, bool vybrat)
    {
        // Keys are compared exactly, while VyberJeden matches stored values case-insensitively.
        if (_volby is null || _vyber is null || _volby.Any(v => v.Klic == polozka.Klic)) return;
        var puvodni = _vyber.SelectedIndex;
        _volby.Add(polozka);
        _vyber.ItemsSource = Popisky(_volby);
        // Replacing ItemsSource can drop the current selection, so the previous index is put back.
        // The new item is appended at the end, so every earlier index still points to the same
        // item.
        _vyber.SelectedIndex = vybrat ? _volby.Count - 1 : puvodni;
    }

    // Vloží prvek do obalu hned za název a ovladač.
    public void Doplnit(Control prvek) => _obal.Children.Insert(2, prvek);

    public static PoleParametru Vytvorit(DefiniceParametru definice, string? hodnota, VysledekSeznamu? seznam)
        => Vytvorit(definice, hodnota, seznam, hodnota);

    // hodnota se ukáže v poli, vDatabazi je to, s čím se hodnota porovnává při zjišťování změny.
    public static PoleParametru Vytvorit(DefiniceParametru definice, string? hodnota, VysledekSeznamu? seznam, string? vDatabazi)
    {
        var obal = new StackPanel { Spacing = 4 };
        obal.Children.Add(new TextBlock
        {
            Text = definice.Nazev,
            FontWeight = FontWeight.SemiBold,
            FontSize = 13
        });

        // A fixed value takes precedence over the type and any list: such a field never gets an
        // editable control.
        var pole = definice.Pevna is not null
            ? Pevne(definice, obal, definice.Pevna, vDatabazi)
            : Postavit(definice, obal, hodnota, seznam, vDatabazi);

        // Poznámky jdou vedle pole, na úzko pod něj.
        var poznamky = new StackPanel { Spacing = 6 };
        // The unknown-keys note only appears when the list loaded. If it failed, Nedostupne
        // explains why instead.
        if (definice.VybratVic && seznam is { Pouzitelny: true })
        {
            var nezname = SeznamyProVyber.NeznameKlice(hodnota, seznam.Polozky);
            if (nezname.Count > 0)
                poznamky.Children.Add(Poznamka(
                    "V nastavení je i tohle, ale v seznamu to není: " + string.Join(", ", nezname)
                    + ". Plugin takové hodnoty přeskakuje; necháváme je, dokud je neodškrtnete.", "#8a5a00"));
        }
        if (definice.Zdroj != ZdrojSeznamu.Zadny && seznam is { Pouzitelny: true } && seznam.Polozky is { Count: 0 })
            poznamky.Children.Add(Poznamka("V databázi zatím není z čeho vybírat.", "#8a5a00"));
        if (definice.Pevna is { } pevna)
            poznamky.Children.Add(Poznamka(pevna.Vysvetleni, "#8a5a00"));
        if (definice.Popis.Length > 0)
            poznamky.Children.Add(Poznamka(definice.Popis, "#5f6b7a"));

        pole.Rozlozit(obal, poznamky);
        return pole;
    }

    // Pole s pevnou hodnotou: ukáže ji ve vypnuté nabídce, a když je v databázi jiná, upozorní,
    // že ji uložení přepíše.
    private static PoleParametru Pevne(DefiniceParametru definice, StackPanel obal, PevnaHodnota pevna, string? puvodni)
    {
        var duvod = Poznamka("", "#8a5a00");
        duvod.IsVisible = false;
        var ukaz = new ComboBox
        {
            ItemsSource = new[] { pevna.Popisek },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEnabled = false
        };
        obal.Children.Add(ukaz);
        obal.Children.Add(duvod);
        // The overwrite warning appears only for a non-blank database value that differs from the
        // fixed one after trimming. A blank value is overwritten silently.
        if (!string.IsNullOrWhiteSpace(puvodni) && puvodni.Trim() != pevna.Hodnota)
            obal.Children.Add(Poznamka($"V databázi je teď „{puvodni.Trim()}“; uložením se přepíše.", "#8a5a00"));
        // The reader always returns the fixed value, so Zmeneno compares that value against what
        // is in the database.
        return new PoleParametru(definice, obal, ukaz, duvod, () => pevna.Hodnota, puvodni);
    }

    private static PoleParametru Postavit(DefiniceParametru definice, StackPanel obal, string? hodnota,
        VysledekSeznamu? seznam, string? puvodni)
    {
        var duvod = Poznamka("", "#8a5a00");
        duvod.IsVisible = false;

        PoleParametru Hotovo(Control ovladac, Func<string?> precti, List<PolozkaSeznamu>? volby = null, ComboBox? vyber = null)
        {
            obal.Children.Add(ovladac);
            obal.Children.Add(duvod);
            return new PoleParametru(definice, obal, ovladac, duvod, precti, puvodni, volby, vyber);
        }

        if (definice.Typ == TypHodnoty.Vycet && definice.Vycet is { Count: > 0 } volby)
        {
            var box = new ComboBox
            {
                ItemsSource = volby.Select(v => $"{v.Hodnota} — {v.Popis}").ToList(),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                SelectedIndex = int.TryParse(hodnota, out var h)
                    ? volby.ToList().FindIndex(v => v.Hodnota == h) : -1
            };
            // Indexes of the combo box match the indexes of volby one to one, because no "not set"
            // entry is added here. With nothing selected, the stored value is kept as it is.
            var pole = Hotovo(box, () => box.SelectedIndex < 0 ? hodnota : volby[box.SelectedIndex].Hodnota.ToString());
            box.SelectionChanged += (_, _) => pole.PoZmene?.Invoke();
            return pole;
        }

        if (definice.Typ == TypHodnoty.AnoNe)
        {
            // "1", "true" and "t" are read as checked, but only "1" or "0" is written back. A
            // stored "true" therefore counts as changed even if untouched.
            var zaskrt = new CheckBox { Content = "ano", IsChecked = hodnota is "1" or "true" or "t" };
            var pole = Hotovo(zaskrt, () => zaskrt.IsChecked == true ? "1" : "0");
            zaskrt.IsCheckedChanged += (_, _) => pole.PoZmene?.Invoke();
            return pole;
        }

        // Číselník z databáze: vybírá se z jeho položek.
        if (definice.Zdroj != ZdrojSeznamu.Zadny)
        {
            if (seznam is not { Pouzitelny: true })
                return Nedostupne(definice, obal, duvod, hodnota, seznam?.ProcNejde ?? "Seznam se nepodařilo načíst z databáze.");
            if (definice.VybratVic)
                return VyberVice(definice, obal, duvod, hodnota, seznam.Polozky, Hotovo);
            return VyberJeden(hodnota, seznam.Polozky, Hotovo);
        }

        // Pevně daný výčet možností s popisky: obsluha vybírá popisek.
        if (definice.Moznosti is { Count: > 0 })
            return Nabidka(definice, hodnota, Hotovo);

        var textPole = new TextBox
        {
            Text = hodnota ?? "",
            Watermark = definice.NapovedaKTvaru ?? (definice.Typ == TypHodnoty.CeleCislo ? "číslo" : "")
        };
        // The null-conditional call ignores any TextChanged that fires before psane is assigned.
        PoleParametru? psane = null;
        // Blank or whitespace-only text reads as null, and anything else is trimmed. A stored
        // value with surrounding spaces therefore shows as changed.
        psane = Hotovo(textPole, () => string.IsNullOrWhiteSpace(textPole.Text) ? null : textPole.Text.Trim());
        textPole.TextChanged += (_, _) => psane?.PoZmene?.Invoke();
        return psane;
    }

    // Seznam se nepodařilo načíst: pole ukáže, co je uloženo, řekne proč nejde vybírat a zůstane vypnuté.
    private static PoleParametru Nedostupne(DefiniceParametru definice, StackPanel obal, TextBlock duvod, string? hodnota, string proc)
    {
        var box = new ComboBox
        {
            ItemsSource = new[] { string.IsNullOrWhiteSpace(hodnota) ? Nic : "uloženo: " + hodnota },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEnabled = false
        };
        obal.Children.Add(box);
        obal.Children.Add(duvod);
        obal.Children.Add(Poznamka($"{proc} Hodnota zůstane, jaká je.", "#8a5a00"));
        // The field compares against the stored value itself and stays disabled, so it never
        // counts as changed or as having a wrong format.
        var pole = new PoleParametru(definice, obal, box, duvod, () => hodnota, hodnota);
        // No reason is passed, so the reason line stays hidden. The explanation is in the note
        // added above.
        pole.Povolit(false);
        return pole;
    }

    // Nabídka z mála možností, každá s popiskem; volitelně s volbou „Jiná hodnota…“, která ukáže
    // textové pole. Uložená hodnota, která mezi možnostmi není, se ukáže jako jiná hodnota.
    // Vybírá se popisek, plugin čte hodnotu.
    private static PoleParametru Nabidka(DefiniceParametru definice, string? hodnota,
        Func<Control, Func<string?>, List<PolozkaSeznamu>?, ComboBox?, PoleParametru> hotovo)
    {
        var moznosti = definice.Moznosti!;
        // The comparison uses the trimmed stored value. A null value matches no option.
        bool znama = moznosti.Any(m => m.Hodnota == hodnota?.Trim());
        // An unmatched stored value is shown as a custom value only when custom values are
        // allowed. Otherwise the field falls back to "not set".
        bool jina = definice.VlastniHodnota && !znama && !string.IsNullOrWhiteSpace(hodnota);
        var popisky = new List<string> { Nic };
        popisky.AddRange(moznosti.Select(m => m.Popis));
        if (definice.VlastniHodnota) popisky.Add("Jiná hodnota…");
        // Example: with options A and B and custom values allowed, the labels are [not set, A, B,
        // Other]. Stored B gives index 2, stored X gives index 3, and empty gives 0.
        int index = jina ? popisky.Count - 1
            : znama ? moznosti.ToList().FindIndex(m => m.Hodnota == hodnota!.Trim()) + 1
            : 0;
        var box = new ComboBox { ItemsSource = popisky, SelectedIndex = index, HorizontalAlignment = HorizontalAlignment.Stretch };
        var pole = new TextBox
        {
            Text = jina ? hodnota : "",
            Watermark = definice.NapovedaKTvaru ?? "",
            IsVisible = jina,
            Margin = new Thickness(0, 4, 0, 0)   // oddělit pole od nabídky
        };
        var chyba = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#b3261e")), TextWrapping = TextWrapping.Wrap, IsVisible = false };
        // The last label is the custom entry only when VlastniHodnota is set. Otherwise the last
        // label is a real option.
        bool JinaZvolena() => definice.VlastniHodnota && box.SelectedIndex == popisky.Count - 1;
        void Tvar(object? o, EventArgs e)
        {
            bool ok = definice.TvarSedi(pole.Text);
            chyba.Text = definice.NapovedaKTvaru is { } n ? "Nesprávný tvar. " + n : "Nesprávný tvar.";
            chyba.IsVisible = !ok;
        }
        pole.TextChanged += Tvar;
        Func<string?> precti = () =>
        {
            // A blank custom text reads as null rather than as an empty string.
            if (JinaZvolena()) return string.IsNullOrWhiteSpace(pole.Text) ? null : pole.Text.Trim();
            // Index 0 is "not set" and reads as null. Every other index is shifted by one relative
            // to moznosti.
            return box.SelectedIndex > 0 ? moznosti[box.SelectedIndex - 1].Hodnota : null;
        };
        var pruh = new StackPanel();
        pruh.Children.Add(box);
        pruh.Children.Add(pole);
        pruh.Children.Add(chyba);
        // Passing no list and no combo box means Pridat does nothing for this field.
        var vysledek = hotovo(pruh, precti, null, null);
        // Switching the selection hides any format error left over from the custom text.
        box.SelectionChanged += (_, _) => { pole.IsVisible = JinaZvolena(); chyba.IsVisible = false; vysledek.PoZmene?.Invoke(); };
        pole.TextChanged += (_, _) => vysledek.PoZmene?.Invoke();
        return vysledek;
    }

    // Popisky nabídky: u prázdné volby název, jinak popis.
    private static List<string> Popisky(List<PolozkaSeznamu> volby)
        => volby.Select(p => p.Klic.Length == 0 ? p.Nazev : p.Popis).ToList();

    // Výběr jedné aktivní položky číselníku; ukládá se její klíč.
    private static PoleParametru VyberJeden(string? hodnota, IReadOnlyList<PolozkaSeznamu> polozky,
        Func<Control, Func<string?>, List<PolozkaSeznamu>?, ComboBox?, PoleParametru> hotovo)
    {
        // The empty-key entry at index 0 means "not set". Popisky shows its Nazev rather than its
        // Popis.
        var volby = new List<PolozkaSeznamu> { new("", Nic) };
        volby.AddRange(polozky);
        var box = new ComboBox
        {
            ItemsSource = Popisky(volby),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = hodnota is null ? 0 : volby.FindIndex(p => string.Equals(p.Klic, hodnota.Trim(), StringComparison.OrdinalIgnoreCase))
        };
        // The list is handed over, so Pridat can append to it later. A stored key missing from the
        // list selects nothing and is kept as it is.
        var pole = hotovo(box, () => box.SelectedIndex < 0 ? hodnota : box.SelectedIndex == 0 ? null : volby[box.SelectedIndex].Klic, volby, box);
        box.SelectionChanged += (_, _) => pole.PoZmene?.Invoke();
        return pole;
    }


    // Seznam zaškrtávátek v rozbalovacím tlačítku. Uložené klíče, které v seznamu už nejsou,
    // zůstávají: obsluha je vidí a může je odškrtnout.
    private static PoleParametru VyberVice(DefiniceParametru definice, StackPanel obal, TextBlock duvod,
        string? hodnota, IReadOnlyList<PolozkaSeznamu> polozky, Func<Control, Func<string?>, List<PolozkaSeznamu>?, ComboBox?, PoleParametru> hotovo)
    {
        // Stored keys are matched case-insensitively when the checkboxes are ticked.
        var zapnute = SeznamyProVyber.Rozlozit(hodnota).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Položka bez názvu se na tlačítku ukazuje svým klíčem.
        var volby = polozky.Select(p => (klic: p.Klic, popisek: p.Nazev.Length > 0 ? p.Nazev : p.Klic,
            pod: p.Popis)).ToList();
        // Stored keys missing from the list are appended as extra checkboxes, already ticked.
        // Saving keeps them until they are unticked.
        foreach (var klic in SeznamyProVyber.NeznameKlice(hodnota, polozky))
            volby.Add((klic, klic, klic + " — v seznamu už není"));

        var zaskrtavatka = new List<(string, string, CheckBox)>();
        var obsah = new StackPanel { Spacing = 2, MinWidth = 260 };
        var tlacitko = new DropDownButton { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
        // The checkbox text is the description. The button text uses the name, or the key when
        // there is no name.
        foreach (var (klic, popisek, pod) in volby)
        {
            var zaskrt = new CheckBox { Content = pod, IsChecked = zapnute.Contains(klic) };
            zaskrtavatka.Add((klic, popisek, zaskrt));
            obsah.Children.Add(zaskrt);
        }
        // The message about an empty list is shown only when there are no items and no leftover
        // stored keys.
        if (volby.Count == 0)
            obsah.Children.Add(new TextBlock { Text = "V databázi nejsou žádné aktivní položky.", Foreground = new SolidColorBrush(Color.Parse("#5f6b7a")), FontSize = 12 });

        void PrepisPopisek()
        {
            var vybrane = zaskrtavatka.Where(z => z.Item3.IsChecked == true).Select(z => z.Item2).ToList();
            // Up to three names are listed in full. With five ticked, the text shows the count and
            // the first two, for example "vybráno 5: a, b…".
            tlacitko.Content = vybrane.Count switch
            {
                0 => "— nic nevybráno —",
                <= 3 => string.Join(", ", vybrane),
                _ => $"vybráno {vybrane.Count}: {string.Join(", ", vybrane.Take(2))}…"
            };
        }
        // Sets the button text once for the initial ticks, before any checkbox changes.
        PrepisPopisek();
        tlacitko.Flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft, Content = new ScrollViewer { MaxHeight = 280, Content = obsah } };

        // The value is rebuilt from ticked keys in list order, with unknown keys last. Reordering
        // alone can therefore make it differ from the stored text.
        var pole = hotovo(tlacitko, () => SeznamyProVyber.Slozit(zaskrtavatka.Where(z => z.Item3.IsChecked == true).Select(z => z.Item1)), null, null);
        foreach (var (_, _, zaskrt) in zaskrtavatka)
            zaskrt.IsCheckedChanged += (_, _) => { PrepisPopisek(); pole.PoZmene?.Invoke(); };
        return pole;
    }

    private static TextBlock Poznamka(string text, string barva) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = new SolidColorBrush(Color.Parse(barva)),
        TextWrapping = TextWrapping.Wrap
    };
}
