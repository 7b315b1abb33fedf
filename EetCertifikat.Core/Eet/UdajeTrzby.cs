using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;

namespace EetCertifikat.Core.Eet;

/// <summary>
/// Údaje tržby, které se dosadí do zprávy pro finanční správu.
/// </summary>
public sealed record UdajeTrzby(
    string EicPoplatnika,
    int IdJednotky,
    string IdPokladny,
    string PoradoveCislo,
    DateTimeOffset DatumTrzby,
    decimal CelkovaTrzba,
    string? EicPoverujiciho = null,
    bool PovereniVicePoplatniky = false,
    bool Overeni = true,
    // Jestli jde o první zaslání zprávy, nebo o opakování obsahově shodné zprávy.
    bool PrvniZaslani = true)
{
    /// <summary>
    /// Namespace for both outgoing elements and the eet prefix used when parsing the reply.
    /// </summary>
    public const string Jmenny = "http://fs.gov.cz/eet/schema/v4";

    /// <summary>Znaky povolené v označení pokladny a pořadovém čísle – bez diakritiky.</summary>
    public const string PovoleneZnaky = @"^[0-9a-zA-Z\.,:;/#\-_ ]+$";

    /// <summary>
    /// Vrací důvod, proč se zpráva nedá sestavit, nebo <c>null</c>, když je všechno v pořádku.
    /// </summary>
    public string? CoChybi()
    {
        if (!Text.JeEic(EicPoplatnika))
        {
            return $"EIC poplatníka „{EicPoplatnika}“ nemá tvar CZ a 8 až 10 číslic.";
        }
        // An empty string is treated like null, meaning no delegating payer, and skips the check.
        if (EicPoverujiciho is { Length: > 0 } epov && !Text.JeEic(epov))
        {
            return $"EIC pověřujícího poplatníka „{epov}“ nemá tvar CZ a 8 až 10 číslic.";
        }
        // Range 1..999999999 means at most nine digits.
        if (IdJednotky is < 1 or > 999999999)
        {
            return "ID evidenční jednotky musí být číslo od 1 do 999999999.";
        }
        if (!Text.JeIdent(IdPokladny, 20))
        {
            return "Označení pokladny smí mít nejvýš 20 znaků bez diakritiky.";
        }
        if (!Text.JeIdent(PoradoveCislo, 25))
        {
            return "Pořadové číslo smí mít nejvýš 25 znaků bez diakritiky.";
        }
        // The bound is exclusive, so 99999999.99 passes and 100000000.00 fails.
        if (Math.Abs(CelkovaTrzba) >= 100000000m)
        {
            return "Celková tržba musí být v absolutní hodnotě menší než 100 000 000.";
        }
        return null;
    }

    /// <summary>
    /// Sestaví do daného dokumentu element <c>Trzba</c> s hlavičkou a daty tržby.
    /// </summary>
    public XmlElement DoDokumentu(XmlDocument dokument)
    {
        var trzba = dokument.CreateElement("Trzba", Jmenny);

        var hlavicka = dokument.CreateElement("Hlavicka", Jmenny);
        // A new uuid is generated on every call, so two builds from the same record differ in
        // header.
        hlavicka.SetAttribute("uuid_zpravy", Guid.NewGuid().ToString());
        // The send time is taken at build time, separate from DatumTrzby.
        hlavicka.SetAttribute("dat_odesl", Text.Cas(DateTimeOffset.Now));
        hlavicka.SetAttribute("prvni_zaslani", PrvniZaslani ? "true" : "false");
        // Overeni is written only when true; when false the attribute is left out rather than
        // written as "false".
        if (Overeni)
        {
            hlavicka.SetAttribute("overeni", "true");
        }
        trzba.AppendChild(hlavicka);

        var data = dokument.CreateElement("Data", Jmenny);
        data.SetAttribute("eic_popl", EicPoplatnika);
        if (EicPoverujiciho is { Length: > 0 } epov)
        {
            data.SetAttribute("eic_poverujiciho", epov);
        }
        if (PovereniVicePoplatniky)
        {
            data.SetAttribute("povereni_vice_popl", "true");
        }
        data.SetAttribute("id_jednotky", IdJednotky.ToString(CultureInfo.InvariantCulture));
        data.SetAttribute("id_pokl", IdPokladny);
        data.SetAttribute("porad_cis", PoradoveCislo);
        data.SetAttribute("dat_trzby", Text.Cas(DatumTrzby));
        data.SetAttribute("celk_trzba", Text.Castka(CelkovaTrzba));
        trzba.AppendChild(data);

        return trzba;
    }

    internal static class Text
    {
        public static bool JeEic(string? hodnota) =>
            hodnota is not null && Regex.IsMatch(hodnota, @"^CZ[0-9]{8,10}$");

        /// <summary>
        /// An empty or null value fails, so each identifier needs at least one allowed character.
        /// </summary>
        public static bool JeIdent(string? hodnota, int delka) =>
            hodnota is { Length: > 0 } && hodnota.Length <= delka && Regex.IsMatch(hodnota, PovoleneZnaky);

        /// <summary>XSD <c>dateTime</c> s časovým pásmem.</summary>
        public static string Cas(DateTimeOffset kdy) =>
            kdy.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

        /// <summary>
        /// XSD <c>decimal</c> – s desetinnou tečkou a s přesně dvěma desetinnými místy.
        /// </summary>
        public static string Castka(decimal castka) =>
            Math.Round(castka, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
    }
}
