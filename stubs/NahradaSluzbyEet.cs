// Stand-in for the EET service (evidence tržeb of the financial administration), for the example in
// priklad/; not the real service. It checks the message's signature and answers as the service does.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace EetCertifikat.Stubs;

/// <summary>
/// Náhrada služby EET: přečte podepsanou SOAP obálku s tržbou, ověří podpis těla certifikátem
/// z tokenu WS-Security a odpoví ve formátu služby (<c>eet:Odpoved</c>).
/// </summary>
public sealed class NahradaSluzbyEet : HttpMessageHandler
{
    private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private const string Eet = "http://fs.gov.cz/eet/schema/v4";
    private const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private const string Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage zadost, CancellationToken ct)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(await zadost.Content!.ReadAsStringAsync(ct));
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("soap", Soap);
        ns.AddNamespace("eet", Eet);
        var hlavicka = doc.SelectSingleNode("//soap:Body/eet:Trzba/eet:Hlavicka", ns) as XmlElement;
        var data = doc.SelectSingleNode("//soap:Body/eet:Trzba/eet:Data", ns) as XmlElement;

        string odpoved;
        if (!PodpisPlati(doc, ns) || hlavicka is null || data is null)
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
    /// Podpis platí, když odkazuje na tělo obálky a ověří se veřejným klíčem certifikátu
    /// z <c>wsse:BinarySecurityToken</c>.
    /// </summary>
    private static bool PodpisPlati(XmlDocument doc, XmlNamespaceManager ns)
    {
        ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
        ns.AddNamespace("wsse", Wsse);
        if (doc.SelectSingleNode("//wsse:Security/ds:Signature", ns) is not XmlElement podpis
            || doc.SelectSingleNode("//wsse:Security/wsse:BinarySecurityToken", ns) is not XmlElement token
            || doc.SelectSingleNode("/soap:Envelope/soap:Body", ns) is not XmlElement telo)
            return false;

        var signed = new PodpisTela(telo);
        signed.LoadXml(podpis);
        // Only a signature over the body itself counts; a reference to anything else is refused.
        if (signed.SignedInfo!.References.Count != 1
            || ((Reference)signed.SignedInfo.References[0]!).Uri != "#" + telo.GetAttribute("Id", Wsu))
            return false;
        try
        {
            using var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(token.InnerText));
            using var rsa = cert.GetRSAPublicKey();
            return rsa is not null && signed.CheckSignature(rsa);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Odkaz podpisu se hledá podle <c>wsu:Id</c> těla obálky.</summary>
    private sealed class PodpisTela(XmlElement telo) : SignedXml(telo.OwnerDocument)
    {
        public override XmlElement? GetIdElement(XmlDocument? doc, string id) =>
            telo.GetAttribute("Id", Wsu) == id ? telo : null;
    }
}
