using System.Diagnostics;
using EetCertifikat.Core.Zpravy;
using Microsoft.Win32;

namespace EetCertifikat.Core.Prostredi;

/// <summary>
/// Najde nainstalovaný Lanrivan, ze kterého <see cref="ManazerIni.NacistProvozy"/> vyčte provozy — tedy složku
/// s <c>manazer.exe</c> a <c>Manazer.ini</c>.
/// </summary>
/// <remarks>
/// Značkou instalace je <c>ASWpkg.bpl</c>. Složka, ve které leží i <c>Lanrivan3.dlr</c>, je Lanrivan 3 a nebere se.
/// </remarks>
public static class HledacInstalace
{
    private const string ZnackaSeptimu4 = "ASWpkg.bpl";
    private const string Ini = "Manazer.ini";
    private const string ZnackaSeptimu3 = "Lanrivan3.dlr";

    /// <summary>
    /// Pevný strop zanoření pod jeden kořen — skutečná instalace sedí v prvních vrstvách, hlubší větev je obvykle
    /// nekonečná odbočka (<c>node_modules</c>, zrcadlené stromy), které se vyplatí useknout.
    /// </summary>
    internal const int MaxHloubka = 8;

    /// <summary>
    /// Strop celého projití — je-li strom větší, hledání se utne a výsledek nese <c>Neuplne = true</c>.
    /// </summary>
    internal static readonly TimeSpan Rozpocet = TimeSpan.FromMinutes(3);

    private static StringComparer PorovnaniCest =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// Projde kandidátní složky a vrátí instalace, ze kterých se daly přečíst provozy; když se nenašla žádná,
    /// vrátí důvod.
    /// </summary>
    public static VysledekHledani Najit(string? rucniSlozka = null, Zapisnik? zapisnik = null,
        Action<InstalaceSeptimu>? nalezena = null, CancellationToken ct = default)
    {
        var nalezeno = new List<InstalaceSeptimu>();
        var navstiveno = new HashSet<string>(PorovnaniCest);
        // Důvod se drží u té nejhlubší věci, kterou se našlo.
        var duvod = DuvodNenalezeni.NenalezenBpl;
        string? podrobnost = null;
        var pocet = new Pocitadlo();

        foreach (var (slozka, puvod) in Kandidati(rucniSlozka, zapisnik, pocet, ct))
        {
            if (ct.IsCancellationRequested) break;
            if (string.IsNullOrWhiteSpace(slozka)) continue;

            string plna;
            // GetFullPath throws on malformed or over-long paths; such candidates are skipped
            // instead of ending the whole search.
            try { plna = Path.GetFullPath(slozka).TrimEnd(Path.DirectorySeparatorChar); }
            catch { continue; }
            // Deduplication uses the full path without a trailing separator, so "C:\ASW\" and
            // "C:\ASW" count as one folder; on Windows the comparison also ignores case.
            if (!navstiveno.Add(plna) || !Directory.Exists(plna)) continue;

            // The marker file decides whether a folder is a candidate at all; the Lanrivan 3 and INI
            // checks only run on folders that have it.
            if (NajitSoubor(plna, ZnackaSeptimu4) is not { } bpl) continue;

            // Lanrivan 3 je jiná instalace než Lanrivan 4 — pozná se podle `Lanrivan3.dlr`.
            if (NajitSoubor(plna, ZnackaSeptimu3) is not null)
            {
                zapisnik?.Info("hledání", plna + ": Lanrivan 3 (je tu Lanrivan3.dlr) → přeskakuji");
                // DuvodNenalezeni is ordered by how far a folder got, so a later, shallower result
                // never overwrites a deeper reason already recorded.
                if (duvod <= DuvodNenalezeni.StaraVerze) { duvod = DuvodNenalezeni.StaraVerze; podrobnost = plna; }
                continue;
            }

            // Bez `Manazer.ini` nejsou provozy, třeba u chystané instalace.
            var ini = NajitSoubor(plna, Ini);
            if (ini is null)
            {
                zapisnik?.Ladeni("hledání", $"{plna}: je tu {ZnackaSeptimu4}, ale chybí {Ini} → přeskakuji");
                // Only replaces the default reason, so a missing INI never hides an old-version or
                // unreadable-INI finding from another folder.
                if (duvod == default) { duvod = DuvodNenalezeni.ChybiIni; podrobnost = plna; }
                continue;
            }

            IReadOnlyList<Provoz> provozy;
            try { provozy = ManazerIni.NacistProvozy(ini); }
            catch (Exception ex)
            {
                zapisnik?.Varovani("hledání", $"{ini}: nejde přečíst → přeskakuji ({ex.Message})");
                // A read failure or an INI without operations is the deepest failure, so it always
                // overwrites the reason and detail.
                duvod = DuvodNenalezeni.IniBezProvozu; podrobnost = $"{ini}: {ex.Message}";
                continue;
            }
            if (provozy.Count == 0)
            {
                zapisnik?.Ladeni("hledání", $"{ini}: žádný provoz (sekce s klíčem Title) → přeskakuji");
                duvod = DuvodNenalezeni.IniBezProvozu; podrobnost = ini;
                continue;
            }

            var instalace = new InstalaceSeptimu
            {
                Slozka = plna,
                CestaKIni = ini,
                JakNalezeno = puvod,
                Provozy = provozy,
            };
            zapisnik?.Info("hledání", $"instalace {plna} ({puvod}), provozů {provozy.Count}");
            nalezeno.Add(instalace);
            // The callback runs as each installation is found, before the disk search finishes, so
            // a caller can show results early.
            nalezena?.Invoke(instalace);
        }

        zapisnik?.Info("hledání", $"hotovo, instalací {nalezeno.Count}");
        // Neuplne is set in both branches, so even a successful result reports that the time
        // budget cut the disk search short.
        return nalezeno.Count > 0
            ? new VysledekHledani(nalezeno, null, null) { Neuplne = pocet.Doslo }
            : new VysledekHledani(Array.Empty<InstalaceSeptimu>(), duvod, podrobnost) { Neuplne = pocet.Doslo };
    }

    /// <summary>
    /// Soubor s daným jménem v adresáři — napřed rovnou podle známé cesty, mimo Windows pak výčtem bez ohledu
    /// na velikost písmen.
    /// </summary>
    private static string? NajitSoubor(string slozka, string jmeno)
    {
        var presne = Path.Combine(slozka, jmeno);
        if (File.Exists(presne)) return presne;
        if (OperatingSystem.IsWindows()) return null;
        // Off Windows, file names are case-sensitive, but a Wine install may have "manazer.ini" or
        // "ASWPKG.BPL"; the scan ignores case and returns the first match.
        try { return Directory.EnumerateFiles(slozka).FirstOrDefault(p => string.Equals(Path.GetFileName(p), jmeno, StringComparison.OrdinalIgnoreCase)); }
        catch { return null; }
    }

    /// <summary>
    /// Podadresář <paramref name="zaklad"/> se zadaným jménem — napřed rovnou podle známé cesty, mimo Windows pak
    /// výčtem bez ohledu na velikost písmen.
    /// </summary>
    private static string? NajitSlozku(string zaklad, string jmeno)
    {
        var presne = Path.Combine(zaklad, jmeno);
        if (Directory.Exists(presne)) return presne;
        if (OperatingSystem.IsWindows()) return null;
        try { return Directory.EnumerateDirectories(zaklad).FirstOrDefault(p => string.Equals(Path.GetFileName(p), jmeno, StringComparison.OrdinalIgnoreCase)); }
        catch { return null; }
    }

    /// <summary>
    /// Candidates come lazily in priority order: cheap, likely sources first and the slow disk
    /// search last. Najit stops pulling them once cancellation is requested.
    /// </summary>
    private static IEnumerable<(string slozka, string puvod)> Kandidati(string? rucniSlozka, Zapisnik? zapisnik,
        Pocitadlo pocet, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(rucniSlozka))
        {
            // Zadaná složka, její `exe` a pak strom pod ní.
            yield return (rucniSlozka, "zadaná složka");
            if (NajitSlozku(rucniSlozka, "exe") is { } exe) yield return (exe, "zadaná složka");
            // A manual folder gets its own stopwatch, so its tree walk is bounded by Rozpocet as
            // well.
            foreach (var slozka in ProjitStrom(rucniSlozka, new(), pocet, Hodiny(), ct))
                yield return (slozka, "zadaná složka");
            // With a manual folder given, no automatic sources are tried.
            yield break;
        }

        yield return (AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), "složka s průvodcem");

        foreach (var slozka in ZBezicichProcesu()) yield return (slozka, "běžící Lanrivan");
        foreach (var slozka in ZOdinstalace()) yield return (slozka, "seznam nainstalovaných programů");
        foreach (var slozka in ZObvyklychMist()) yield return (slozka, "obvyklé umístění");

        // Prohledání disku až naposled.
        foreach (var slozka in ZProhledaniDisku(zapisnik, pocet, ct))
            yield return (slozka, "nalezeno na disku");
    }

    /// <summary>
    /// Adresáře spustitelných souborů běžících procesů Septimu.
    /// </summary>
    private static IEnumerable<string> ZBezicichProcesu()
    {
        foreach (var jmeno in new[] { "Manazer", "Kasa", "LanrivanApp" })
        {
            Process[] procesy;
            try { procesy = Process.GetProcessesByName(jmeno); }
            catch { continue; }

            foreach (var p in procesy)
            {
                string? slozka = null;
                // MainModule throws for processes of another account or bitness; those are
                // skipped. The process handle is disposed in every case.
                try { slozka = Path.GetDirectoryName(p.MainModule?.FileName); }
                catch { /* proces je pod jiným účtem */ }
                finally { p.Dispose(); }
                if (!string.IsNullOrEmpty(slozka)) yield return slozka;
            }
        }
    }

    /// <summary>
    /// Složky ze seznamu nainstalovaných programů ve Windows.
    /// </summary>
    /// <remarks>
    /// Bere klíče v <c>Uninstall</c> (HKLM, jeho 32bitové zobrazení a HKCU), jejichž <c>DisplayName</c> obsahuje
    /// „lanrivan“ nebo „asw“, a z nich <c>InstallLocation</c> a složku z <c>DisplayIcon</c>.
    /// </remarks>
    private static IEnumerable<string> ZOdinstalace()
    {
        if (!OperatingSystem.IsWindows()) yield break;

        var umisteni = new (RegistryKey koren, string strom)[]
        {
            (Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        };

        // Paths are collected first and expanded afterwards, so all registry keys are closed
        // before the lazy filesystem walk starts.
        var cesty = new List<string>();
        foreach (var (koren, strom) in umisteni)
        {
            RegistryKey? seznam = null;
            try { seznam = koren.OpenSubKey(strom); } catch { }
            if (seznam is null) continue;

            // The discard-named using disposes each registry key at the end of its scope,
            // including when a later step continues early.
            using var _ = seznam;
            string[] jmena;
            try { jmena = seznam.GetSubKeyNames(); } catch { continue; }

            foreach (var jmeno in jmena)
            {
                RegistryKey? produkt = null;
                try { produkt = seznam.OpenSubKey(jmeno); } catch { continue; }
                if (produkt is null) continue;

                using var __ = produkt;
                var nazev = produkt.GetValue("DisplayName") as string ?? "";
                if (!nazev.Contains("lanrivan", StringComparison.OrdinalIgnoreCase)
                    && !nazev.Contains("asw", StringComparison.OrdinalIgnoreCase))
                    continue;

                // `InstallLocation` někdy končí lomítkem.
                if (produkt.GetValue("InstallLocation") is string misto && misto.Length > 0)
                    cesty.Add(misto.Trim().TrimEnd(Path.DirectorySeparatorChar));

                if (produkt.GetValue("DisplayIcon") is string ikona && ikona.Length > 0)
                {
                    // `C:\ASW\Manazer.exe,0` — kus před čárkou, bez uvozovek kolem cesty.
                    var cast = ikona.Split(',')[0].Trim('"', ' ');
                    if (Path.GetDirectoryName(cast) is { Length: > 0 } slozka) cesty.Add(slozka);
                }
            }
        }

        foreach (var slozka in cesty)
            foreach (var dil in SeSlozkamiPod(slozka)) yield return dil;
    }

    /// <summary>
    /// Obvyklé názvy složek pod každým kořenem z <see cref="Koreny"/>.
    /// </summary>
    private static IEnumerable<string> ZObvyklychMist()
    {
        foreach (var koren in Koreny())
        {
            if (!Directory.Exists(koren)) continue;
            foreach (var jmeno in ObvykleNazvy)
            {
                var slozka = NajitSlozku(koren, jmeno);
                if (slozka is null) continue;
                foreach (var dil in SeSlozkamiPod(slozka)) yield return dil;
            }
        }
    }

    /// <summary>
    /// Prohledání disků do hloubky, přerušitelné (<paramref name="ct"/>) a utnuté časem (<see cref="Rozpocet"/>).
    /// </summary>
    private static IEnumerable<string> ZProhledaniDisku(Zapisnik? zapisnik, Pocitadlo pocet, CancellationToken ct)
    {
        var hodiny = Hodiny();
        foreach (var koren in KorenyProProchod())
        {
            // One shared counter and stopwatch span all roots; once the budget runs out on one
            // root, later roots are not walked at all.
            if (ct.IsCancellationRequested || pocet.Doslo) break;
            zapisnik?.Info("hledání", $"procházím strom {koren}");
            foreach (var slozka in ProjitStrom(koren, VynechatPod(koren), pocet, hodiny, ct))
                yield return slozka;
        }
        zapisnik?.Info("hledání", $"strom hotový — navštíveno {pocet.Navstiveno}, " +
            $"nepřístupných {pocet.Nepristupnych}, adresářů se znackou {pocet.SeZnackou}" +
            (pocet.Doslo ? $" (rozpočtem {(int)Rozpocet.TotalSeconds} s utnuto)" : ""));
    }

    /// <summary>
    /// A new stopwatch starts each time this is called.
    /// </summary>
    private static Stopwatch Hodiny() => Stopwatch.StartNew();

    /// <summary>
    /// Počty z prohledání stromu — navštívené a nepřístupné adresáře, adresáře se značkou a zda hledání utnul
    /// rozpočet času.
    /// </summary>
    internal sealed class Pocitadlo
    {
        public int Navstiveno;
        public int Nepristupnych;
        public int SeZnackou;
        /// <summary>
        /// Set once the time budget cuts a walk short; Najit reports it as Neuplne.
        /// </summary>
        public bool Doslo;
    }

    /// <summary>
    /// Kořeny pro hledání obvyklých složek — na Windows disky s <c>Program Files</c>, jinde systémové složky,
    /// domov a Wine prefixy.
    /// </summary>
    private static IEnumerable<string> Koreny()
    {
        if (OperatingSystem.IsWindows())
        {
            foreach (var disk in Disky())
            {
                yield return disk;
                yield return Path.Combine(disk, "Program Files");
                yield return Path.Combine(disk, "Program Files (x86)");
            }
            yield break;
        }

        yield return "/opt";
        yield return "/usr/local";
        yield return "/srv";
        // "/" is only searched for the usual folder names directly under it, not walked
        // recursively.
        yield return "/";

        var domov = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(domov)) yield return domov;

        foreach (var prefix in WinePrefixy())
        {
            var c = Path.Combine(prefix, "drive_c");
            if (!Directory.Exists(c)) continue;
            yield return c;
            yield return Path.Combine(c, "Program Files");
            yield return Path.Combine(c, "Program Files (x86)");
        }
    }

    /// <summary>
    /// Adresáře, do kterých se při prohledání na Windows nevstupuje: systémové složky a <c>AppData</c> profilů.
    /// </summary>
    internal static HashSet<string> VynechatPod(string koren)
    {
        var nestupovat = new HashSet<string>(PorovnaniCest);
        // Off Windows nothing is excluded by path; only NikdyNevstupovat and symlinks limit the
        // walk.
        if (!OperatingSystem.IsWindows()) return nestupovat;
        foreach (var jmeno in new[] { "Windows", "$Recycle.Bin", "System Volume Information", "$WinREAgent", "Recovery", "MSOCache", "PerfLogs" })
            nestupovat.Add(Path.Combine(koren, jmeno));

        var uzivatele = Path.Combine(koren, "Users");
        try
        {
            foreach (var profil in Directory.EnumerateDirectories(uzivatele))
                nestupovat.Add(Path.Combine(profil, "AppData"));
        }
        catch { /* složka Users chybí nebo není přístupná */ }
        return nestupovat;
    }

    /// <summary>
    /// Prohledání do šířky pod jedním kořenem, nejvýš do <see cref="MaxHloubka"/>; vrací adresáře se značkou.
    /// </summary>
    internal static IEnumerable<string> ProjitStrom(string koren, HashSet<string> vynechat,
        Pocitadlo? pocet = null, Stopwatch? hodiny = null, CancellationToken ct = default)
    {
        pocet ??= new Pocitadlo();
        var fronta = new Queue<(string slozka, int hloubka)>();
        fronta.Enqueue((koren, 0));
        // Seeding the visited set with the root stops it from being queued again through another
        // path.
        var navstiveno = new HashSet<string>(PorovnaniCest) { koren };

        while (fronta.Count > 0)
        {
            if (ct.IsCancellationRequested) yield break;
            // The time budget is checked once per dequeued folder, so a single huge directory
            // listing can overrun it a little.
            if (hodiny is not null && hodiny.Elapsed > Rozpocet) { pocet.Doslo = true; yield break; }

            var (slozka, hloubka) = fronta.Dequeue();
            pocet.Navstiveno++;
            FileSystemInfo[] zaznamy;
            try { zaznamy = new DirectoryInfo(slozka).GetFileSystemInfos(); }
            catch
            {
                pocet.Nepristupnych++;
                continue;
            }

            var nalezena = false;
            foreach (var z in zaznamy)
            {
                FileAttributes atr;
                try { atr = z.Attributes; } catch { continue; }

                // Odkazy (symlinky, junctiony) se nesledují — mohly by vést do smyčky.
                if ((atr & FileAttributes.ReparsePoint) != 0)
                    continue;

                if ((atr & FileAttributes.Directory) != 0)
                {
                    // A folder at depth MaxHloubka (8) is still listed for the marker, but its
                    // subfolders are not queued.
                    if (hloubka < MaxHloubka && !NikdyNevstupovat.Contains(z.Name) && !vynechat.Contains(z.FullName) && navstiveno.Add(z.FullName))
                        fronta.Enqueue((z.FullName, hloubka + 1));
                }
                else if (string.Equals(z.Name, ZnackaSeptimu4, StringComparison.OrdinalIgnoreCase))
                {
                    nalezena = true;
                }
            }
            if (nalezena)
            {
                pocet.SeZnackou++;
                // The folder is yielded after all its entries are read, so its subfolders are
                // already queued when the consumer resumes.
                yield return slozka;
            }
        }
    }

    /// <summary>
    /// Kořeny pro prohledání disku — na Windows disky, jinde <c>/opt</c>, <c>/usr/local</c>, <c>/srv</c>, domov
    /// a <c>drive_c</c> Wine prefixů.
    /// </summary>
    private static IEnumerable<string> KorenyProProchod()
    {
        if (OperatingSystem.IsWindows())
        {
            foreach (var koren in Disky()) yield return koren;
            yield break;
        }

        foreach (var koren in new[] { "/opt", "/usr/local", "/srv" })
            if (Directory.Exists(koren)) yield return koren;

        var domov = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(domov)) yield return domov;

        foreach (var prefix in WinePrefixy())
        {
            var c = Path.Combine(prefix, "drive_c");
            if (Directory.Exists(c)) yield return c;
        }
    }

    /// <summary>Wine prefixy pod tímto účtem.</summary>
    private static IEnumerable<string> WinePrefixy() => PrefixyZKandidatu(KandidatiNaPrefix());

    /// <summary>
    /// Kandidát s <c>drive_c</c> je prefix sám; jinak se jako prefixy berou jeho podadresáře s <c>drive_c</c>.
    /// </summary>
    internal static IEnumerable<string> PrefixyZKandidatu(IEnumerable<string> kandidati)
    {
        foreach (var adresar in kandidati)
        {
            // A candidate that is itself a prefix is not searched for nested prefixes.
            if (Directory.Exists(Path.Combine(adresar, "drive_c")))
            {
                yield return adresar;
                continue;
            }
            string[] podslozky;
            try { podslozky = Directory.GetDirectories(adresar); }
            catch { continue; }
            foreach (var jmeno in podslozky)
                if (Directory.Exists(Path.Combine(jmeno, "drive_c"))) yield return jmeno;
        }
    }

    /// <summary>
    /// Místa, kde mohou být Wine prefixy: <c>WINEPREFIX</c>, <c>~/.wine*</c> a složky známých správců prefixů.
    /// </summary>
    private static IEnumerable<string> KandidatiNaPrefix()
    {
        var wineprefix = Environment.GetEnvironmentVariable("WINEPREFIX");
        if (!string.IsNullOrEmpty(wineprefix)) yield return wineprefix.TrimEnd(Path.DirectorySeparatorChar);

        var domov = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrEmpty(domov)) yield break;

        string[] wineSlozky;
        // The pattern matches ".wine" and variants such as ".wine64" or ".wine-pos" directly in
        // the home folder.
        try { wineSlozky = Directory.GetDirectories(domov, ".wine*"); }
        catch { wineSlozky = Array.Empty<string>(); }
        foreach (var d in wineSlozky)
            yield return d;

        foreach (var kandidat in new[]
                 {
                     Path.Combine(domov, ".local", "share", "bottles", "bottles"),  // Bottles
                     Path.Combine(domov, ".local", "share", "wineprefixes"),
                     Path.Combine(domov, ".PlayOnLinux", "wineprefix"),                // PlayOnLinux
                     Path.Combine(domov, "Games"),                       // Lutris
                     Path.Combine(domov, "Wine"),
                 })
            if (Directory.Exists(kandidat)) yield return kandidat;
    }

    private static IEnumerable<string> Disky()
    {
        try
        {
            return DriveInfo.GetDrives()
                .Where(d =>
                {
                    // DriveType or IsReady can throw on a failing drive; such a drive is left out
                    // instead of breaking the whole list.
                    try { return d.DriveType == DriveType.Fixed && d.IsReady; }
                    catch { return false; }
                })
                .Select(d => d.RootDirectory.FullName);
        }
        catch
        {
            // If listing drives fails, C:\ is the only root used.
            return new[] { "C:\\" };
        }
    }

    /// <summary>
    /// Složka sama a její <c>exe</c>, pak každý její podadresář a jeho <c>exe</c>.
    /// </summary>
    private static IEnumerable<string> SeSlozkamiPod(string zaklad)
    {
        // Only one level below zaklad is expanded, along with each folder's "exe" subfolder.
        if (string.IsNullOrWhiteSpace(zaklad) || !Directory.Exists(zaklad)) yield break;
        yield return zaklad;
        if (NajitSlozku(zaklad, "exe") is { } exe) yield return exe;

        string[] podslozky;
        try { podslozky = Directory.GetDirectories(zaklad); }
        catch { yield break; }
        foreach (var p in podslozky)
        {
            yield return p;
            if (NajitSlozku(p, "exe") is { } pod) yield return pod;
        }
    }

    /// <summary>
    /// Obvyklé názvy složek, pod kterými bývá Lanrivan nainstalován.
    /// </summary>
    private static readonly string[] ObvykleNazvy =
    {
        "ASW", "ASW Systems", "Lanrivan", "Lanrivan4",
    };

    /// <summary>
    /// Jména adresářů, do kterých se při prohledání nikdy nevstupuje.
    /// </summary>
    private static readonly HashSet<string> NikdyNevstupovat = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", ".svn", "__pycache__",
    };
}
