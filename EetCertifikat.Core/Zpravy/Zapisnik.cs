using System.Diagnostics;
using System.Text;

namespace EetCertifikat.Core.Zpravy;

/// <summary>
/// Protokol běhu. Drží celý záznam v paměti a po <see cref="Otevrit"/> ho zároveň průběžně
/// zapisuje do souboru. Zapisuje se do něj z vlákna rozhraní i z úloh na pozadí.
/// </summary>
public sealed class Zapisnik : IDisposable
{
    private readonly object _zamek = new();
    private readonly StringBuilder _vse = new();
    private readonly string? _predpona;
    private StreamWriter? _soubor;

    private Zapisnik(string? cesta, string? predpona, StreamWriter? soubor)
    {
        Cesta = cesta;
        _predpona = predpona;
        _soubor = soubor;
    }

    /// <summary>Soubor protokolu, nebo <c>null</c>, když se protokol drží jen v paměti.</summary>
    public string? Cesta { get; }

    /// <summary>Protokol jen v paměti.</summary>
    public static Zapisnik DoPameti() => new(null, null, null);

    /// <summary>
    /// Založí ve složce nový soubor s datem v názvu. Když to nejde, zůstane protokol v paměti
    /// a <see cref="Cesta"/> je <c>null</c>.
    /// </summary>
    public static Zapisnik Otevrit(string slozka, string predpona)
    {
        var cesta = Path.Combine(slozka, $"{predpona}-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        try
        {
            var proud = new FileStream(cesta, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            return new Zapisnik(cesta, predpona, new StreamWriter(proud, new UTF8Encoding(false)) { AutoFlush = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            var zapisnik = new Zapisnik(null, predpona, null);
            zapisnik.Varovani("protokol", $"soubor {cesta} nejde založit, protokol zůstává v paměti: {ex.Message}");
            return zapisnik;
        }
    }

    /// <summary>
    /// Smaže nejstarší protokoly s touto předponou nad nejnovějších <paramref name="kolik"/>.
    /// </summary>
    public void Uklidit(string slozka, int kolik)
    {
        if (_predpona is null) return;
        try
        {
            // The date in the name sorts the files from the newest when ordered descending.
            var stare = Directory.GetFiles(slozka, _predpona + "-*.log")
                .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                .Skip(kolik);
            foreach (var soubor in stare)
                File.Delete(soubor);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Varovani("protokol", "staré protokoly se nepodařilo smazat: " + ex.Message);
        }
    }

    public void Ladeni(string kategorie, string text) => Zapsat(UrovenZapisu.Ladeni, kategorie, text);

    public void Info(string kategorie, string text) => Zapsat(UrovenZapisu.Info, kategorie, text);

    public void Varovani(string kategorie, string text) => Zapsat(UrovenZapisu.Varovani, kategorie, text);

    public void Chyba(string kategorie, string text, Exception? ex = null)
        => Zapsat(UrovenZapisu.Chyba, kategorie, ex is null ? text : text + Environment.NewLine + "    " + ex);

    /// <summary>Změří, jak dlouho práce trvala; výjimku pouští dál.</summary>
    public async Task ZmeritAsync(string kategorie, string popis, Func<Task> prace)
        => await ZmeritAsync(kategorie, popis, async () => { await prace(); return true; });

    /// <summary>Změří, jak dlouho práce trvala, a vrátí její výsledek; výjimku pouští dál.</summary>
    public async Task<T> ZmeritAsync<T>(string kategorie, string popis, Func<Task<T>> prace)
    {
        var hodiny = Stopwatch.StartNew();
        try
        {
            var vysledek = await prace();
            Ladeni(kategorie, $"{popis}: {hodiny.ElapsedMilliseconds} ms");
            return vysledek;
        }
        catch
        {
            Varovani(kategorie, $"{popis}: selhalo po {hodiny.ElapsedMilliseconds} ms");
            throw;
        }
    }

    /// <summary>Celý dosavadní protokol.</summary>
    public string Vse()
    {
        lock (_zamek) return _vse.ToString();
    }

    private void Zapsat(UrovenZapisu uroven, string kategorie, string text)
    {
        var radek = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {uroven,-8} [{kategorie}] {text}";
        lock (_zamek)
        {
            _vse.AppendLine(radek);
            try { _soubor?.WriteLine(radek); }
            catch (IOException) { /* the line stays in memory; Vse() still has it */ }
        }
    }

    public void Dispose()
    {
        lock (_zamek)
        {
            _soubor?.Dispose();
            _soubor = null;
        }
    }
}
