/*
 * Drives the main window and the settings step in Avalonia's headless platform. It presses buttons
 * by raising click events and pumps the UI dispatcher by hand. The second test uses a temporary
 * database copy and a temporary catalog file beside the program.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using EetCertifikat.App;
using EetCertifikat.App.Kroky;
using EetCertifikat.Core.Certifikat;
using EetCertifikat.Core.Databaze;
using EetCertifikat.Core.Zpravy;

[assembly: AvaloniaTestApplication(typeof(EetCertifikat.Testy.OknoTesty))]

namespace EetCertifikat.Testy;

/// <summary>Okno a jeho kroky; sdílí s KatalogTesty popis parametrů vedle programu.</summary>
[Collection("katalog vedle programu")]
public class OknoTesty
{
    /// <summary>
    /// The AvaloniaTestApplication attribute points here, so every AvaloniaFact runs the app on the
    /// headless platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<EetCertifikat.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public void OknoZacinaUvodemAZacitUkazeProvozyNalezeneInstalace()
    {
        var okno = new HlavniOkno(Pomocnici.StubInstalace);
        okno.Show();
        // Runs the queued UI jobs so the first step is in place before the content panel is
        // inspected.
        Dispatcher.UIThread.RunJobs();
        var obsah = okno.FindControl<Panel>("Obsah")!;
        var uvod = Assert.IsType<KrokUvod>(Assert.Single(obsah.Children));

        uvod.FindControl<Button>("TlacitkoZacit")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();

        var pripojeni = Assert.IsType<KrokPripojeni>(Assert.Single(obsah.Children));
        Assert.Equal("Připojení k Septimu", okno.FindControl<TextBlock>("PodnadpisKroku")!.Text);
        var provozy = pripojeni.FindControl<StackPanel>("PanelProvozu")!;
        var hledani = pripojeni.FindControl<TextBlock>("TextHledani")!;
        // Waits up to 250 × 20 ms, about 5 s. It keeps pumping the dispatcher while the operations
        // panel is hidden or the search text still says it is searching further.
        for (var i = 0; i < 250 && (!provozy.IsVisible || hledani.Text!.Contains("hledám dál")); i++)
        {
            Thread.Sleep(20);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(provozy.IsVisible);
        Assert.Equal("Vyberte provoz (2 k dispozici):", pripojeni.FindControl<TextBlock>("NadpisProvozu")!.Text);
        Assert.Equal("Lanrivan: " + Pomocnici.StubInstalace, hledani.Text);
    }

    [AvaloniaFact]
    public async Task NastaveniBezIdJednotkyANeznamouHodnotouVyctuSeUlozi()
    {
        // The copy comes from the older database without the function. It then gets the stored
        // series STARA, which the catalog and wizard must keep.
        await using var db = await DocasnaDatabaze.ZAsync(DocasnaDatabaze.BezFunkce);
        await db.SqlAsync("""
            insert into admin_lanrivan.P_PARAMETRYITEM (PARMID, PADIID, HODNOTA)
            select 1, PADIID, 'STARA' from admin_lanrivan.P_PARAMDEF where KLIC = 'EETCZ\IDENTCISELRADAFISKALUCTY'
            """);
        using var cert = PokladniCertifikat.Otevrit(Pomocnici.Pkcs12("heslo"), "heslo");
        // A catalog beside the program without the unit ID, whose PLATBAKONTO options lack the stored 1;
        // the stored series STARA is not among the database's series either.
        var katalog = Path.Combine(AppContext.BaseDirectory, "parametry", "eetcz-parametry.json");
        Directory.CreateDirectory(Path.GetDirectoryName(katalog)!);
        File.WriteAllText(katalog, """
            {"polozky": [{"klic": "EETCZ\\URL", "nazev": "Adresa", "spousteci": true},
                         {"klic": "EETCZ\\PLATBAKONTO", "nazev": "Konto", "vycet": [{"hodnota": 0}, {"hodnota": 2}]},
                         {"klic": "EETCZ\\IDENTCISELRADAFISKALUCTY", "nazev": "Fiskální řada"},
                         {"klic": "EETCZ\\IDENTCISELRADANEFISKALUCTY", "nazev": "Nefiskální řada"}]}
            """);
        // The finally block removes the catalog file, so later tests load the embedded copy again.
        try
        {
            // The factory opens a connection to the given operation and logs in before handing it
            // to the step.
            var krok = new KrokNastaveni(Zapisnik.DoPameti(), [db.Provoz()], cert, async provoz =>
            {
                var spojeni = await ProvozSpojeni.OtevritAsync(provoz);
                await spojeni.PrihlasitAsync("spravce", "spravce");
                return spojeni;
            });
            NastaveniKZapisu? nastaveni = null;
            krok.Pokracovat += n => nastaveni = n;
            new Window { Content = krok }.Show();
            // Waits up to about 5 s for the loading frame to disappear before any button is
            // pressed.
            for (var i = 0; i < 250 && krok.FindControl<Border>("RamNacitani")!.IsVisible; i++)
                await Task.Delay(20);

            // On the series page a new non-fiscal series is proposed, and then the field is set back to nothing.
            for (var i = 0; i < 3; i++)
                krok.FindControl<Button>("TlacitkoDale")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Last is used because earlier pages may hold a button with the same caption.
            krok.GetLogicalDescendants().OfType<Button>().Last(b => Equals(b.Content, "Založit novou číselnou řadu"))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            krok.GetLogicalDescendants().OfType<ComboBox>().Last().SelectedIndex = 0;
            krok.FindControl<Button>("TlacitkoZapsat")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            Assert.NotNull(nastaveni);
            // The stored values 1 and STARA stay in effect, although the catalog does not offer
            // them. PLATBAKONTO is missing from Parametry, so it is not written back. NoveRady is
            // empty because the proposed series was cleared.
            Assert.Equal(("1", "STARA"), (nastaveni.Ucinne["PLATBAKONTO"], nastaveni.Ucinne["IDENTCISELRADAFISKALUCTY"]));
            Assert.DoesNotContain("PLATBAKONTO", nastaveni.Parametry.Keys);
            Assert.Empty(nastaveni.NoveRady!);
        }
        finally { File.Delete(katalog); }
    }
}
