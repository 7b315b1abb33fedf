using System;
using System.IO;
using System.Text;

namespace EetCertifikat.Core.Prostredi;

/// <summary>
/// Minimalistická čtečka INI souboru. Soubor se dělí na sekce, řádky sekce mají tvar
/// <c>Nazev = Hodnota</c>; řádky bez rovnítka se ukládají s prázdným názvem.
/// </summary>
public sealed class IniSoubor
{
    public List<IniSekce> Sekce { get; } = new();

    public IniSekce? Najit(string nazev) =>
        Sekce.FirstOrDefault(s => string.Equals(s.Nazev, nazev, System.StringComparison.OrdinalIgnoreCase));

    static IniSoubor()
    {
        // .NET standardně umí jen UTF-8 a Unicode — Windows-1250/852 a další
        // single-byte CodePages je nutné registrovat explicitně.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Only CR and LF split lines, so a CRLF file yields empty entries between them; the parser
    /// skips those as blank lines.
    /// </summary>
    public static IniSoubor Nacist(string cesta)
    {
        byte[] data = File.ReadAllBytes(cesta);
        return Zpracovat(Dekodovat(data).Split(new[] { '\r', '\n' }));
    }

    /// <summary>
    /// Detekce kódování INI souboru: UTF-8 s BOM, jinak platné UTF-8, jinak Windows-1250;
    /// pokud Windows-1250 není k dispozici, použije se Latin-1.
    /// </summary>
    internal static string Dekodovat(byte[] data)
    {
        // A UTF-8 BOM wins outright; the three BOM bytes are cut off so the first section header
        // still starts with '['.
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            return Encoding.UTF8.GetString(data, 3, data.Length - 3);

        try
        {
            // Strict decoding throws on invalid bytes, so a Windows-1250 file is not silently
            // decoded as UTF-8 with replacement characters.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(data);
        }
        catch (DecoderFallbackException)
        {
        }

        try
        {
            // Needs the code-page provider registered in the static constructor; without it this
            // throws ArgumentException and Latin-1 is used.
            return Encoding.GetEncoding(1250).GetString(data);
        }
        catch (ArgumentException)
        {
            return Encoding.Latin1.GetString(data);
        }
    }

    /// <summary>Zpracuje sadu textových řádků INI souboru — samostatná testovatelná funkce.</summary>
    public static IniSoubor Zpracovat(IEnumerable<string> radky)
    {
        var soubor = new IniSoubor();
        IniSekce? aktualni = null;

        foreach (string syrovy in radky)
        {
            string radek = syrovy.Trim();
            if (radek.Length == 0 || radek[0] == '#' || radek[0] == ';')
                continue;

            if (radek[0] == '[')
            {
                int konec = radek.IndexOf(']');
                // A header needs at least one character before ']', so "[]" or a line without ']'
                // is ignored and the previous section stays current.
                if (konec > 1)
                {
                    aktualni = new IniSekce { Nazev = radek.Substring(1, konec - 1).Trim() };
                    soubor.Sekce.Add(aktualni);
                }
                continue;
            }

            // Lines before the first section header are dropped.
            if (aktualni == null)
                continue;

            int rovnaSe = radek.IndexOf('=');
            if (rovnaSe < 0)
            {
                // A line with no '=' is kept whole under an empty name rather than discarded.
                aktualni.Polozky.Add(new IniPolozka("", radek));
                continue;
            }

            string nazev = radek.Substring(0, rovnaSe).Trim();
            // Only the first '=' splits, so a value may itself contain '='; one pair of
            // surrounding double quotes is removed.
            string hodnota = Odstrojit(radek.Substring(rovnaSe + 1).Trim());
            aktualni.Polozky.Add(new IniPolozka(nazev, hodnota));
        }

        return soubor;
    }

    private static string Odstrojit(string hodnota)
    {
        if (hodnota.Length >= 2 && hodnota[0] == '"' && hodnota[^1] == '"')
            return hodnota[1..^1];
        return hodnota;
    }
}
