using System.Collections.Generic;
using System.Text;

using EetCertifikat.Core.Databaze;

namespace EetCertifikat.Core.Prostredi;

/// <summary>
/// Provoz popsaný jednou sekcí INI souboru.
/// </summary>
public sealed class Provoz
{
    /// <summary>Název sekce v INI.</summary>
    public required string Sekce { get; init; }

    /// <summary>Název provozu.</summary>
    public required string Nazev { get; init; }

    /// <summary>Connection string k databázi provozu.</summary>
    public required string ConnectionString { get; init; }

    public string KlientAppKlic { get; init; } = "";

    public string AppName { get; init; } = "";
    public string Jazyk { get; init; } = "";
    public string Barva { get; init; } = "";

    /// <summary>Zobrazovaný ConnectionString s maskovaným heslem.</summary>
    public string ConnectionStringProZobrazeni => MaskovatHeslo(ConnectionString);

    public static string MaskovatHeslo(string? connStr)
    {
        if (string.IsNullOrEmpty(connStr)) return "";

        var sb = new StringBuilder();
        // Splitting quote-aware keeps a quoted value with spaces as one part, so masking sees
        // whole name=value pairs.
        foreach (string cast in RozdelitPodleMezer(connStr))
        {
            int rovnaSe = cast.IndexOf('=');
            // A part starting with '=' has no name and is copied unchanged.
            if (rovnaSe > 0)
            {
                string nazev = cast.Substring(0, rovnaSe).Trim();
                if (nazev.Equals("password", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Only the value is replaced; the name keeps its original casing, e.g.
                    // "Password=secret" becomes "Password=*****".
                    sb.Append(nazev).Append("=***** ");
                    continue;
                }
            }
            sb.Append(cast).Append(' ');
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// <see cref="string.Split(char)"/> by rozdělil i mezery uvnitř uvozovek
    /// (<c>sslrootcert='/…/Postgre_TLS long.crt'</c>) na dvě neplatné části connection stringu.
    /// Středník mimo uvozovky dělí stejně jako mezera: sekce <c>[Provoz.DB]</c> se skládá přes <c>;</c>.
    /// </summary>
    internal static IEnumerable<string> RozdelitPodleMezer(string vstup)
    {
        var sb = new StringBuilder();
        bool vUvozovkach = false;
        foreach (char c in vstup)
        {
            // Quote characters are dropped from the output, and either kind toggles the same flag,
            // so a ' inside "..." ends quoting. As in libpq, a quote opens quoting only right after
            // '='; inside an unquoted value (password=Pa'ss) it is an ordinary character.
            if ((c == '\'' || c == '"') && (vUvozovkach || (sb.Length > 0 && sb[^1] == '=')))
            {
                vUvozovkach = !vUvozovkach;
            }
            else if ((char.IsWhiteSpace(c) || c == ';') && !vUvozovkach)
            {
                // Runs of separators (spaces, ";;") produce no empty parts.
                if (sb.Length > 0)
                {
                    yield return sb.ToString();
                    sb.Clear();
                }
            }
            else
            {
                sb.Append(c);
            }
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    /// <summary>Stav poslední kontroly konektivity.</summary>
    public StavProvozu Stav { get; set; }

    public bool Vybrany { get; set; }

    public string? EicVDatabazi { get; set; }

    public string? IdJednotky { get; set; }

    public StavEet StavEet { get; set; }

    public string? PosledniUzivatel { get; set; }

    public bool ZapsanoDoDatabaze { get; set; }

    public ZpetnaKontrola? Kontrola { get; set; }
}
