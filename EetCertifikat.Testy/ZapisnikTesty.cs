/*
 * Checks the log writer: each entry reaches an open file right away, it falls back to memory when
 * no file can be created, old logs with its own prefix are cleaned up, and timed operations pass
 * on their results and exceptions.
 */
using EetCertifikat.Core.Zpravy;

namespace EetCertifikat.Testy;

public class ZapisnikTesty
{
    [Fact]
    public void OtevrenySouborDostavaKazdyZaznamHned()
    {
        var slozka = Pomocnici.Slozka();
        using var zapisnik = Zapisnik.Otevrit(slozka, "nastaveni-eet");

        zapisnik.Info("start", "první řádek");
        zapisnik.Chyba("pád", "něco selhalo", new InvalidOperationException("vnitřní důvod"));

        Assert.NotNull(zapisnik.Cesta);
        Assert.Equal(slozka, Path.GetDirectoryName(zapisnik.Cesta));
        // The file name is the prefix plus an 8-digit date and a 6-digit time.
        Assert.Matches(@"^nastaveni-eet-\d{8}-\d{6}\.log$", Path.GetFileName(zapisnik.Cesta));
        // FileShare.ReadWrite is needed because the log writer still holds the file open for
        // writing.
        using var ctecka = new StreamReader(new FileStream(zapisnik.Cesta!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var obsah = ctecka.ReadToEnd();
        Assert.Contains("[start] první řádek", obsah);
        Assert.Contains("vnitřní důvod", obsah);
        // The in-memory text and the file content must match exactly.
        Assert.Equal(obsah, zapisnik.Vse());
    }

    [Fact]
    public void KdyzSouborNejdeZalozitZustavaVPameti()
    {
        // The folder does not exist, so no file is created, Cesta stays null and entries are kept
        // only in memory.
        using var zapisnik = Zapisnik.Otevrit(Path.Combine(Pomocnici.Slozka(), "neexistuje"), "nastaveni-eet");

        zapisnik.Info("start", "jen v paměti");

        Assert.Null(zapisnik.Cesta);
        Assert.Contains("jen v paměti", zapisnik.Vse());
    }

    [Fact]
    public void UklidNechaNejnovejsiProtokolySvePredpony()
    {
        var slozka = Pomocnici.Slozka();
        // Three older logs with the prefix and one log with another prefix are set up.
        foreach (var den in new[] { "20260101", "20260102", "20260103" })
            File.WriteAllText(Path.Combine(slozka, $"nastaveni-eet-{den}-080000.log"), "");
        File.WriteAllText(Path.Combine(slozka, "jiny-20200101-000000.log"), "");
        using var zapisnik = Zapisnik.Otevrit(slozka, "nastaveni-eet");

        // Keeps the 2 newest logs with the prefix: the one just opened and the 20260103 log. The
        // log with another prefix is left alone.
        zapisnik.Uklidit(slozka, 2);

        Assert.Equal(["jiny-20200101-000000.log", "nastaveni-eet-20260103-080000.log", Path.GetFileName(zapisnik.Cesta!)],
            Directory.GetFiles(slozka).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task ZmeritPredaVysledekIVyjimku()
    {
        using var zapisnik = Zapisnik.DoPameti();

        Assert.Equal(42, await zapisnik.ZmeritAsync("databáze", "dotaz", () => Task.FromResult(42)));
        // The exception is thrown again to the caller after it is logged as "spojení: selhalo".
        await Assert.ThrowsAsync<TimeoutException>(() =>
            zapisnik.ZmeritAsync("databáze", "spojení", () => Task.FromException(new TimeoutException())));
        Assert.Contains("spojení: selhalo", zapisnik.Vse());
    }
}
