/*
 * Builds one test sale with a fixed till id and amount, checks it and the https address, signs it
 * into a SOAP message, posts it and turns the reply into a VysledekZkousky. Bad data, a bad
 * address, a signing failure, a timeout, an HttpRequestException and an unreadable reply are each
 * returned as a result with a message and a hint rather than thrown. Precist does not depend on
 * the transport, so a reply body can be interpreted without any network. It looks for Potvrzeni,
 * then Chyba, then soap:Fault. A handler passed in by the caller is used for transport and is not
 * disposed here.
 */
using System.Net.Http.Headers;
using System.Text;
using EetCertifikat.Core.Certifikat;
using EetCertifikat.Core.Zpravy;

namespace EetCertifikat.Core.Eet;

/// <summary>
/// Zkušební odeslání: jedna zpráva podepsaná certifikátem pokladny, poslaná na adresu
/// z nastavení. Transport není tvrdá závislost (HttpMessageHandler), aby šlo testy
/// spustit i bez sítě. Zpráva se posílá s příznakem ověření, takže se do evidence nezapíše.
/// </summary>
public static class ZkusebniOdeslani
{
    /// <summary>Označení pokladny, pod kterým se zkušební zpráva posílá.</summary>
    public const string IdPokladny = "NASTAVENI-EET";

    /// <summary>Částka zkušební tržby.</summary>
    public const decimal Castka = 1.00m;

    /// <summary>Jak dlouho se čeká na odpověď služby.</summary>
    public static readonly TimeSpan Trpelivost = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Builds a valid-looking test sale; the order number is "ZKOUSKA-" plus the time to the
    /// second, so a call at 14:05:09 ends in "140509", and two calls within the same second produce
    /// the same number.
    /// </summary>
    public static UdajeTrzby Udaje(
        string eic,
        int idJednotky,
        string? eicPoverujiciho = null,
        bool povereniVicePopl = false,
        DateTimeOffset? kdy = null)
    {
        // One captured moment feeds both the order number and the sale date, so the two always
        // agree.
        var kdyVec = kdy ?? DateTimeOffset.Now;
        return new UdajeTrzby(
            EicPoplatnika: eic,
            IdJednotky: idJednotky,
            IdPokladny: IdPokladny,
            PoradoveCislo: "ZKOUSKA-" + kdyVec.ToString("yyyyMMddHHmmss"),
            DatumTrzby: kdyVec,
            CelkovaTrzba: Castka,
            EicPoverujiciho: eicPoverujiciho,
            PovereniVicePoplatniky: povereniVicePopl,
            Overeni: true,
            PrvniZaslani: true);
    }

    /// <summary>
    /// Sestaví zprávu, podepíše ji, pošle ji službě a přečte odpověď.
    /// </summary>
    public static async Task<VysledekZkousky> OdeslatAsync(
        string url,
        UdajeTrzby udaje,
        PokladniCertifikat cert,
        Zapisnik zapisnik,
        HttpMessageHandler? prenos = null,
        CancellationToken ct = default)
    {
        // Validation comes before signing, so settings that would break the message never reach
        // the key or the network.
        if (udaje.CoChybi() is { } chyba)
        {
            return new VysledekZkousky(false, null, null, null, null, false, chyba,
                "Opravte prosím nastavení a zkuste to znovu.");
        }
        // Relative addresses and any scheme other than https, plain http included, are refused
        // here.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var adresa) || adresa.Scheme != Uri.UriSchemeHttps)
        {
            return new VysledekZkousky(false, null, null, null, null, false,
                $"Adresa služby „{url}“ není platná adresa https.",
                "Opravte ji prosím v nastavení.");
        }

        string xml;
        // Any exception from signing is logged and reported as a key problem instead of being
        // thrown to the caller.
        try { xml = PodpisWsSecurity.Sestavit(udaje, cert); }
        catch (Exception e)
        {
            zapisnik.Chyba("zkouška", "Zprávu se nepodařilo podepsat", e);
            return new VysledekZkousky(false, null, null, null, null, false,
                $"Zkušební zprávu se nepodařilo podepsat: {e.Message}",
                "Vypadá to na potíž s klíčem certifikátu. Zavolejte prosím podporu.");
        }
        zapisnik.Ladeni("zkouška", "odesílaná zpráva: " + xml);

        // The handler is disposed with the client only when it was created here, so a handler
        // supplied by the caller stays usable afterwards.
        using var klient = new HttpClient(prenos ?? new HttpClientHandler(), disposeHandler: prenos is null)
        {
            Timeout = Trpelivost,
        };
        using var obsah = new StringContent(xml, Encoding.UTF8);
        // The body is sent as text/xml in UTF-8 with a quoted SOAPAction header, the SOAP 1.1 way
        // of naming the operation.
        obsah.Headers.ContentType = new MediaTypeHeaderValue("text/xml") { CharSet = "utf-8" };
        obsah.Headers.Add("SOAPAction", "\"http://fs.gov.cz/eet/OdeslaniTrzby\"");

        string telo;
        try
        {
            zapisnik.Info("zkouška", $"odesílám na {adresa}");
            // The status code is not checked; the body is read whatever the status is, because a
            // soap:Fault arrives with status 500.
            using var odpoved = await klient.PostAsync(adresa, obsah, ct);
            telo = await odpoved.Content.ReadAsStringAsync(ct);
            zapisnik.Info("zkouška", $"odpověď {(int)odpoved.StatusCode} {odpoved.ReasonPhrase}");
            zapisnik.Ladeni("zkouška", "tělo odpovědi: " + telo);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The client's timeout surfaces as TaskCanceledException; the filter separates it from
            // cancellation by the caller's token, which is not caught.
            return new VysledekZkousky(false, null, null, null, null, false,
                $"Finanční správa neodpověděla do {Trpelivost.TotalSeconds:0} vteřin.",
                "Zkuste to prosím znovu. Pokud to trvá, může být potíž v připojení k internetu nebo na straně finanční správy.");
        }
        catch (HttpRequestException e)
        {
            zapisnik.Chyba("zkouška", "Spojení se službou EET selhalo", e);
            return new VysledekZkousky(false, null, null, null, null, false,
                $"Ke službě evidence tržeb se nepodařilo připojit: {e.Message}",
                "Zkontrolujte připojení k internetu a adresu služby. Pokladna potřebuje na tuhle adresu dosáhnout i při prodeji.");
        }

        return Precist(telo);
    }

    /// <summary>
    /// Rozluští odpověď služby. Tělo se čte celé, i když HTTP stav není 200
    /// – bývá tam i u stavu 500, jako soap:Fault.
    /// </summary>
    internal static VysledekZkousky Precist(string telo)
    {
        // An empty or whitespace-only body is reported before parsing is tried.
        if (string.IsNullOrWhiteSpace(telo))
        {
            return new VysledekZkousky(false, null, null, null, null, false,
                "Finanční správa poslala prázdnou odpověď.",
                "Zkuste to prosím znovu.");
        }

        var dok = new System.Xml.XmlDocument();
        try { dok.LoadXml(telo); }
        catch (System.Xml.XmlException)
        {
            return new VysledekZkousky(false, null, null, null, null, false,
                "Odpovědi finanční správy nejde rozumět, není to platné XML.",
                "Celá odpověď je v protokolu dole – pošlete ho prosím podpoře.");
        }

        // XPath needs prefixes bound to the namespaces; "eet" is the same namespace the request
        // was built in.
        var ns = new System.Xml.XmlNamespaceManager(dok.NameTable);
        ns.AddNamespace("eet", UdajeTrzby.Jmenny);
        ns.AddNamespace("soap", PodpisWsSecurity.Soap);

        var varovani = new List<string>();
        // Warnings are gathered first so that they accompany either a confirmation or an error;
        // code 5 with text "X" becomes "X (kód 5)", and empty text gives "varování 5".
        if (dok.SelectNodes("//eet:Odpoved/eet:Varovani", ns) is { } vs)
        {
            varovani = vs.Cast<System.Xml.XmlElement>()
                .Select(v => Popis(v.GetAttribute("kod_varov"), v.InnerText))
                .ToList();
        }

        // A confirmation wins over everything else; a blank fik becomes null, and test="true"
        // marks a reply that is not from production.
        if (dok.SelectSingleNode("//eet:Odpoved/eet:Potvrzeni", ns) is System.Xml.XmlElement pot)
        {
            return new VysledekZkousky(
                Prijato: true,
                Kod: Prazdne(pot.GetAttribute("fik")),
                KodChyby: null,
                TextChyby: null,
                Varovani: varovani,
                Neprodukcni: pot.GetAttribute("test") == "true",
                null,
                null);
        }
        if (dok.SelectSingleNode("//eet:Odpoved/eet:Chyba", ns) is System.Xml.XmlElement cha)
        {
            // An unparsable code becomes null; code 0 is counted as accepted even though it
            // arrives as Chyba.
            var kodChyby = int.TryParse(cha.GetAttribute("kod"), out var kod) ? kod : (int?)null;
            return new VysledekZkousky(
                Prijato: kodChyby == 0,
                Kod: null,
                KodChyby: kodChyby,
                TextChyby: Prazdne(cha.InnerText),
                Varovani: varovani,
                Neprodukcni: cha.GetAttribute("test") == "true",
                null,
                null);
        }
        if (dok.SelectSingleNode("//soap:Fault", ns) is System.Xml.XmlElement fau)
        {
            // faultstring is looked up as an unqualified child of Fault; when it is missing or
            // blank, a generic phrase stands in.
            return new VysledekZkousky(false, null, null, null, null, false,
                "Finanční správa zprávu odmítla: " + (Prazdne(fau.SelectSingleNode("faultstring")?.InnerText) ?? "bez bližšího vysvětlení"),
                "Nejčastěji to znamená, že certifikát není pro tohle prostředí (ostrý certifikát na playgroundu nebo naopak) nebo že už neplatí.");
        }
        // Reached when the XML is valid but contains none of the three expected elements.
        return new VysledekZkousky(false, null, null, null, null, false,
            "V odpovědi finanční správy není ani potvrzení, ani chyba.",
            "Celá odpověď je v protokolu dole – pošlete ho prosím podpoře.");
    }

    private static string Popis(string kod, string? text) =>
        string.IsNullOrWhiteSpace(text) ? "varování " + kod : text + " (kód " + kod + ")";

    /// <summary>
    /// Turns blank text into null and trims everything else, so callers test only for null.
    /// </summary>
    private static string? Prazdne(string? hodnota) => string.IsNullOrWhiteSpace(hodnota) ? null : hodnota.Trim();
}
