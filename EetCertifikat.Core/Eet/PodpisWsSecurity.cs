/*
 * Builds a SOAP envelope whose WS-Security header carries the certificate as a base64
 * BinarySecurityToken together with an RSA-SHA256 XML signature over the body, and it can check
 * such signatures. Sestavit first assembles the header, token and body, then signs, because the
 * signature reference finds the body by its wsu:Id inside the same document. Overit reloads the
 * envelope string, takes the first Signature and the first token, and checks the signature against
 * the token's public key. Both directions use PodpisSWsuId so that references resolve through
 * wsu:Id.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using EetCertifikat.Core.Certifikat;

namespace EetCertifikat.Core.Eet;

/// <summary>
/// WS-Security obálka a podpis — rsa-sha256, exkluzivní kanonizace, odkaz na BinarySecurityToken.
/// </summary>
public static class PodpisWsSecurity
{
    public const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private const string Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    private const string TypX509 =
        "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";
    private const string TypBase64 =
        "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";

    /// <summary>
    /// Each envelope has exactly one token and one body, so these fixed IDs stay unique within a
    /// document.
    /// </summary>
    private const string IdTokenu = "token";
    private const string IdTela = "telo";

    /// <summary>Sestaví a podepíše SOAP obálku s tržbou. Výsledkem je XML obálky.</summary>
    public static string Sestavit(UdajeTrzby udaje, PokladniCertifikat cert)
    {
        // Keeping whitespace means the text that is signed is the same text Overit later loads and
        // digests.
        var doc = new XmlDocument { PreserveWhitespace = true };

        var envelope = doc.CreateElement("soap", "Envelope", Soap);
        // Jmenné prostory wsse a wsu se definují v kořeni obálky.
        envelope.SetAttribute("xmlns:wsse", Wsse);
        envelope.SetAttribute("xmlns:wsu", Wsu);
        doc.AppendChild(envelope);

        var header = doc.CreateElement("soap", "Header", Soap);
        envelope.AppendChild(header);

        var security = doc.CreateElement("wsse", "Security", Wsse);
        // The attribute is created in the SOAP namespace, so it serializes with the soap prefix.
        security.SetAttribute("mustUnderstand", Soap, "1");
        header.AppendChild(security);

        var token = doc.CreateElement("wsse", "BinarySecurityToken", Wsse);
        token.SetAttribute("EncodingType", TypBase64);
        token.SetAttribute("ValueType", TypX509);
        PridatWsuId(doc, token, IdTokenu);
        token.InnerText = Convert.ToBase64String(cert.Der);
        security.AppendChild(token);

        var body = doc.CreateElement("soap", "Body", Soap);
        // The signature reference points to this ID.
        PridatWsuId(doc, body, IdTela);
        body.AppendChild(udaje.DoDokumentu(doc));
        envelope.AppendChild(body);

        // Signing has to come after the body is in the document, because ComputeSignature looks up
        // "#telo" there.
        security.AppendChild(Podepsat(doc, cert));

        return doc.OuterXml;
    }

    /// <summary>Ověří podpis obálky. Slouží jen k vlastnímu ověření před odesláním a k testům.</summary>
    public static bool Overit(string obalka)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(obalka);

        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
        ns.AddNamespace("wsse", Wsse);

        // If either element is missing, the method returns false instead of throwing.
        if (doc.SelectSingleNode("//ds:Signature", ns) is not XmlElement signature
            || doc.SelectSingleNode("//wsse:BinarySecurityToken", ns) is not XmlElement token)
            return false;

        var signed = new PodpisSWsuId(doc);
        signed.LoadXml(signature);

        // The key comes from the embedded token, not from KeyInfo, so this checks that the
        // signature matches the certificate the message carries.
        using var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(token.InnerText));
        using var rsa = cert.GetRSAPublicKey();
        // A certificate without an RSA key returns null here, which yields false.
        return rsa is not null && signed.CheckSignature(rsa);
    }

    private static XmlElement Podepsat(XmlDocument doc, PokladniCertifikat cert)
    {
        var signed = new PodpisSWsuId(doc)
        {
            SigningKey = cert.Klic,
            SignedInfo =
            {
                CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl,
                SignatureMethod = SignedXml.XmlDsigRSASHA256Url
            }
        };

        // Only the body is referenced; it is digested with SHA-256 after exclusive
        // canonicalization.
        var reference = new Reference("#" + IdTela) { DigestMethod = SignedXml.XmlDsigSHA256Url };
        reference.AddTransform(new XmlDsigExcC14NTransform());
        signed.AddReference(reference);

        var keyInfo = new KeyInfo();
        // KeyInfo holds only a SecurityTokenReference pointing to the token, instead of embedding
        // the certificate a second time.
        keyInfo.AddClause(new KeyInfoNode(OdkazNaToken(doc)));
        signed.KeyInfo = keyInfo;

        signed.ComputeSignature();
        return signed.GetXml();
    }

    private static void PridatWsuId(XmlDocument doc, XmlElement element, string id)
    {
        var atribut = doc.CreateAttribute("wsu", "Id", Wsu);
        atribut.Value = id;
        element.Attributes.Append(atribut);
    }

    private static XmlElement OdkazNaToken(XmlDocument doc)
    {
        var str = doc.CreateElement("wsse", "SecurityTokenReference", Wsse);
        var reference = doc.CreateElement("wsse", "Reference", Wsse);
        reference.SetAttribute("URI", "#" + IdTokenu);
        reference.SetAttribute("ValueType", TypX509);
        str.AppendChild(reference);
        return str;
    }

    /// <summary>
    /// Hledá odkazované elementy i podle <c>wsu:Id</c>, aby reference na tělo obálky šla najít.
    /// </summary>
    private sealed class PodpisSWsuId(XmlDocument dokument) : SignedXml(dokument)
    {
        /// <summary>
        /// By default, SignedXml matches only Id attributes without a namespace, so it would not
        /// find wsu:Id. This override searches the document passed to the constructor, ignoring the
        /// doc parameter, returns the first element whose wsu:Id matches, and falls back to the
        /// default lookup otherwise.
        /// </summary>
        public override XmlElement? GetIdElement(XmlDocument? doc, string id)
        {
            var ns = new XmlNamespaceManager(dokument.NameTable);
            ns.AddNamespace("wsu", Wsu);
            foreach (XmlElement prvek in dokument.SelectNodes("//*[@wsu:Id]", ns)!)
                if (prvek.GetAttribute("Id", Wsu) == id)
                    return prvek;
            return base.GetIdElement(dokument, id);
        }
    }
}
