// Stand-in for the EET service (evidence tržeb of the financial administration), for the example in
// priklad/; not the real service. It checks the message's signature and answers as the service does.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using EetCertifikat.Core.Eet;

namespace EetCertifikat.Stubs;

/// <summary>
/// Náhrada služby EET: přečte podepsanou SOAP obálku s tržbou, ověří podpis těla certifikátem
/// z tokenu WS-Security a odpoví ve formátu služby (<c>eet:Odpoved</c>).
/// </summary>
public sealed class NahradaSluzbyEet : HttpMessageHandler
{
    private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private const string Eet = "http://fs.gov.cz/eet/schema/v4";
        private const string Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage zadost, CancellationToken ct)
    {
        var obalka = await zadost.Content!.ReadAsStringAsync(ct);
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(obalka);
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("soap", Soap);
        ns.AddNamespace("eet", Eet);
        var hlavicka = doc.SelectSingleNode("//soap:Body/eet:Trzba/eet:Hlavicka", ns) as XmlElement;
        var data = doc.SelectSingleNode("//soap:Body/eet:Trzba/eet:Data", ns) as XmlElement;

        string odpoved;
        if (!PodpisPlati(obalka, doc, ns) || hlavicka is null || data is null)
            odpoved = """<eet:Chyba kod="4" test="true">Neplatny podpis SOAP zpravy</eet:Chyba>""";
        // A message in verification mode is checked and not recorded, which the service confirms
        // with error code 0.
        else if (hlavicka.GetAttribute("overeni") == "true")
            odpoved = $"""<eet:Chyba kod="0" test="true">Datova zprava evidovane trzby v overovacim modu byla prijata (EIC {data.GetAttribute("eic_popl")}).</eet:Chyba>""";
        else
            odpoved = $"""<eet:Potvrzeni fik="{Guid.NewGuid()}-{RandomNumberGenerator.GetHexString(2, true)}" test="true"/>""";

        var telo = $"""<soap:Envelope xmlns:soap="{Soap}"><soap:Body><eet:Odpoved xmlns:eet="{Eet}"><eet:Hlavicka uuid_zpravy="{hlavicka?.GetAttribute("uuid_zpravy")}" dat_prij="{DateTimeOffset.Now:yyyy-MM-dd'T'HH:mm:sszzz}"/>{odpoved}</eet:Odpoved></soap:Body></soap:Envelope>""";
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(telo, Encoding.UTF8, "text/xml") };
    }

    /// <summary>
    /// Podpis platí, když odkazuje jen na tělo obálky a ověří se veřejným klíčem certifikátu
    /// z <c>wsse:BinarySecurityToken</c> (<see cref="PodpisWsSecurity.Overit"/>).
    /// </summary>
    private static bool PodpisPlati(string obalka, XmlDocument doc, XmlNamespaceManager ns)
    {
        ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
        // Only a signature over the body itself counts; a reference to anything else is refused.
        var odkazy = doc.SelectNodes("//ds:Signature/ds:SignedInfo/ds:Reference/@URI", ns)!;
        if (odkazy.Count != 1 || doc.SelectSingleNode("/soap:Envelope/soap:Body", ns) is not XmlElement telo
            || odkazy[0]!.Value != "#" + telo.GetAttribute("Id", Wsu))
            return false;
        try
        {
            return PodpisWsSecurity.Overit(obalka);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
