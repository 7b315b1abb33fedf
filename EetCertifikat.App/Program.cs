using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using EetCertifikat.Core.Zpravy;

namespace EetCertifikat.App;

/// <summary>
/// Nastavení — aplikace pro přípravu EET certifikátu z pokladního certifikátu.
/// Program vždycky zapíše důvod, kvůli kterému skončil, a to i před spuštěním Avalonie.
/// </summary>
internal static class Program
{
    private const string NAPOVEDA =
        "Nastavení EET 2.0\n\n" +
        "  --lanrivan <složka>   složka s nainstalovaným Septimem; bez ní se hledá\n" +
        "                      podle souboru ASWpkg.bpl\n" +
        "  --help              tato nápověda";

    /// <summary>
    /// Protokol běhu programu; do otevření souboru se zapisuje do paměti.
    /// </summary>
    public static Zapisnik Zapisnik { get; private set; } = Zapisnik.DoPameti();

    /// <summary>
    /// Verze v názvu okna a v záhlaví protokolu.
    ///
    /// `InformationalVersion` kromě čísla nese i otisk podkladu
    /// (`2.0.0+abc1234`), ale v okně o něm nikdo nepotřebuje slyšet.
    /// </summary>
    public static string Verze { get; } = ZjistitVerzi();

    /// <summary>
    /// Složka se Septimem zadaná na příkazové řádce.
    /// </summary>
    public static string? RucniSlozka { get; private set; }

    private static string ZjistitVerzi()
    {
        var informationalVersion = typeof(Program).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(informationalVersion))
            return "neznámá verze";
        var plus = informationalVersion.IndexOf('+');
        // "2.0.0+abc1234" becomes "2.0.0"; a version without '+' is returned whole.
        return plus >= 0 ? informationalVersion[..plus] : informationalVersion;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string nadpis, uint typ);

    /// <summary>
    /// Oznámí pád programu na konzoli a na Windows i dialogem.
    /// </summary>
    private static void OznamitPad(Exception ex)
    {
        // Zapisnik.Cesta is null while logging only to memory, so the message then says the log
        // could not be created.
        var zprava = "Program se nepodařilo spustit.\n\n" + ex.Message +
            (Zapisnik.Cesta is { } cesta
                ? "\n\nPodrobnosti jsou v protokolu:\n" + cesta
                : "\n\nProtokol se nepodařilo založit.");
        Console.Error.WriteLine(zprava);
#pragma warning disable CA1416
        if (OperatingSystem.IsWindows())
        {
            try
            {
#pragma warning restore CA1416
                // 0x10 shows the error icon with a single OK button; the null owner makes the box
                // free-standing since no window may exist yet.
                MessageBoxW(IntPtr.Zero, zprava, "Nastavení EET 2.0", 0x10);
            }
#pragma warning disable CA1031
#pragma warning disable ERP022 // zpráva už je na konzoli
            catch
            {
            }
#pragma warning restore ERP022
#pragma warning restore CA1031
        }
    }

    /// <summary>
    /// Složka je zakládaná dopředu a ověřuje se zápisem. Když do složky programu
    /// nelze zapisovat, použije se složka v datech uživatele.
    /// </summary>
    private static string SlozkaProtokolu()
    {
        var vedleBinarek = Path.Combine(AppContext.BaseDirectory, "protokoly");
        try
        {
            Directory.CreateDirectory(vedleBinarek);
            // Zápis se ověřuje i u složek, které už existovaly.
            var zkouska = Path.Combine(vedleBinarek, ".zapis");
            // Writing and deleting a probe file is what proves write access; CreateDirectory alone
            // succeeds on an existing read-only folder.
            File.WriteAllText(zkouska, "");
            File.Delete(zkouska);
            return vedleBinarek;
        }
#pragma warning disable CA1031 // nezápisná složka programu je očekávaný stav
#pragma warning disable ERP022 // pokračuje se záložní složkou
        catch
        {
        }
#pragma warning restore ERP022
#pragma warning restore CA1031
        var uzivatelska = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LanrivanNastaveniEET", "protokoly");
        // No catch here: if the user data folder also cannot be created, Main fails before the log
        // exists and the exception goes unreported by OznamitPad.
        Directory.CreateDirectory(uzivatelska);
        return uzivatelska;
    }

    private static string? Hodnota(string[] args, string jmeno)
    {
        var index = Array.FindIndex(args, a => a.Equals(jmeno, StringComparison.OrdinalIgnoreCase));
        // A trailing "--lanrivan" with no value yields null, the same as omitting the option, so the
        // folder is searched by file instead.
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Only the first token checked is exact and case-sensitive, so "--HELP" starts the
        // program, unlike the case-insensitive "--lanrivan" lookup.
        if (args.Contains("--help") || args.Contains("-h"))
        {
            Console.WriteLine(NAPOVEDA);
            return 0;
        }

        // Protokol se otevírá před Avalonií, aby zachytil i chyby při jejím spuštění.
        var slozka = SlozkaProtokolu();
        Zapisnik = Zapisnik.Otevrit(slozka, "nastaveni-eet");
        Zapisnik.Info("start", "Nastavení EET 2.0, verze " + Verze);
        // Old logs are pruned to 20 only after the new one is open, so the current run is counted
        // among those kept.
        Zapisnik.Uklidit(slozka, 20);
        RucniSlozka = Hodnota(args, "--lanrivan");

        // Handlers are attached after the log file is open, so any crash they report lands in the
        // file rather than only in memory.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Zapisnik.Chyba("pád", "Neošetřená výjimka", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Zapisnik.Chyba("pád", "Výjimka v úloze, kterou nikdo nepřevzal", e.Exception);
            // Marking the exception observed keeps an abandoned task from ending the process once
            // it has been logged.
            e.SetObserved();
        };

        // Zapisnik se zavírá v každé větvi, včetně pádu aplikace.
        try
        {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Zapisnik.Chyba("pád", "Aplikace skončila chybou", ex);
            OznamitPad(ex);
            return 1;
        }
        finally
        {
            // Disposing in finally closes the log on the normal return and on the error path
            // alike, after OznamitPad has already read its path.
            Zapisnik.Dispose();
        }
    }

    /// <summary>
    /// Sestaví aplikaci Avalonia.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
