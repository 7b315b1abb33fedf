using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using EetCertifikat.App;
using EetCertifikat.App.Kroky;

[assembly: AvaloniaTestApplication(typeof(EetCertifikat.Testy.OknoTesty))]

namespace EetCertifikat.Testy;

public class OknoTesty
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<EetCertifikat.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public void OknoZacinaUvodemAZacitUkazeProvozyNalezeneInstalace()
    {
        var okno = new HlavniOkno(Pomocnici.StubInstalace);
        okno.Show();
        Dispatcher.UIThread.RunJobs();
        var obsah = okno.FindControl<Panel>("Obsah")!;
        var uvod = Assert.IsType<KrokUvod>(Assert.Single(obsah.Children));

        uvod.FindControl<Button>("TlacitkoZacit")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();

        var pripojeni = Assert.IsType<KrokPripojeni>(Assert.Single(obsah.Children));
        Assert.Equal("Připojení k Septimu", okno.FindControl<TextBlock>("PodnadpisKroku")!.Text);
        var provozy = pripojeni.FindControl<StackPanel>("PanelProvozu")!;
        var hledani = pripojeni.FindControl<TextBlock>("TextHledani")!;
        for (var i = 0; i < 250 && (!provozy.IsVisible || hledani.Text!.Contains("hledám dál")); i++)
        {
            Thread.Sleep(20);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(provozy.IsVisible);
        Assert.Equal("Vyberte provoz (2 k dispozici):", pripojeni.FindControl<TextBlock>("NadpisProvozu")!.Text);
        Assert.Equal("Lanrivan: " + Pomocnici.StubInstalace, hledani.Text);
    }
}
