/*
 * Tests the trial EET submission and the CA EET certificate renewal without a network. A test
 * HttpMessageHandler records each request and answers from a callback. The tests check what was
 * sent, how many requests went out, and how answers and HTTP errors become results.
 */
using System.Net;
using System.Text;
using EetCertifikat.Core.Certifikat;
using EetCertifikat.Core.Eet;
using EetCertifikat.Core.Obnova;
using EetCertifikat.Core.Zpravy;

namespace EetCertifikat.Testy;

/// <summary>Odeslání ověřovací zprávy a obnova certifikátu přes přenos, který podstrčí test.</summary>
public class SitTesty
{
    private const string Playground = "https://pg.trzbyeet.gov.cz/eet/services/EETServiceSOAP/v4";

    /// <summary>
    /// Reads each request body into a string as it passes, so the tests can check the signed XML
    /// and the request order afterwards.
    /// </summary>
    private sealed class Prenos(Func<HttpRequestMessage, string, HttpResponseMessage> odpoved) : HttpMessageHandler
    {
        public List<(HttpRequestMessage Zadost, string Telo)> Zadosti { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage zadost, CancellationToken ct)
        {
            var telo = zadost.Content is null ? "" : await zadost.Content.ReadAsStringAsync(ct);
            Zadosti.Add((zadost, telo));
            return odpoved(zadost, telo);
        }
    }

    private static HttpResponseMessage Odpoved(string telo, HttpStatusCode stav = HttpStatusCode.OK)
        => new(stav) { Content = new StringContent(telo, Encoding.UTF8) };

    /// <summary>
    /// Wraps a response fragment in a SOAP envelope with the EET v4 namespace.
    /// </summary>
    private static string Soap(string odpoved) =>
        $"""<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body><eet:Odpoved xmlns:eet="http://fs.gov.cz/eet/schema/v4">{odpoved}</eet:Odpoved></soap:Body></soap:Envelope>""";

    [Fact]
    public async Task OdeslanaZpravaJePodepsanaAPotvrzeniSePrecte()
    {
        using var cert = PokladniCertifikat.Otevrit(Pomocnici.Pkcs12("h"), "h");
        var prenos = new Prenos((_, _) => Odpoved(Soap(
            """<eet:Potvrzeni fik="b3a09b52-7c87-4014-a496-4c7a53cf9125-ff" test="true"/><eet:Varovani kod_varov="1">Datum tržby je posunuté</eet:Varovani>""")));

        var vysledek = await ZkusebniOdeslani.OdeslatAsync(Playground, ZkusebniOdeslani.Udaje(cert.Eic, 1234), cert,
            Zapisnik.DoPameti(), prenos);

        Assert.True(vysledek.Prijato, vysledek.Chyba);
        Assert.Equal("b3a09b52-7c87-4014-a496-4c7a53cf9125-ff", vysledek.Kod);
        // The confirmation's test="true" marks the result as non-production.
        Assert.True(vysledek.Neprodukcni);
        Assert.Equal(["Datum tržby je posunuté (kód 1)"], vysledek.Vsechna);
        var (zadost, telo) = Assert.Single(prenos.Zadosti);
        Assert.Equal("text/xml", zadost.Content!.Headers.ContentType!.MediaType);
        // The signature is checked on the exact body that was sent.
        Assert.True(PodpisWsSecurity.Overit(telo));
        Assert.Contains("overeni=\"true\"", telo);
    }

    [Fact]
    public async Task ChybaSluzbyANeplatnaAdresa()
    {
        using var cert = PokladniCertifikat.Otevrit(Pomocnici.Pkcs12("h"), "h");
        // The service answers with HTTP 500, but the error element is still read for its code and
        // text.
        var prenos = new Prenos((_, _) => Odpoved(Soap("""<eet:Chyba kod="4" test="true">Neplatny podpis SOAP zpravy</eet:Chyba>"""),
            HttpStatusCode.InternalServerError));
        var udaje = ZkusebniOdeslani.Udaje(cert.Eic, 1234);

        var chyba = await ZkusebniOdeslani.OdeslatAsync(Playground, udaje, cert, Zapisnik.DoPameti(), prenos);
        Assert.False(chyba.Prijato);
        Assert.Equal(4, chyba.KodChyby);
        Assert.Equal("Neplatny podpis SOAP zpravy", chyba.TextChyby);

        // A plain http address is rejected before sending: the request list still holds only the
        // first request.
        var http = await ZkusebniOdeslani.OdeslatAsync("http://pg.trzbyeet.gov.cz/eet", udaje, cert, Zapisnik.DoPameti(), prenos);
        Assert.False(http.Prijato);
        Assert.Contains("není platná adresa https", http.Chyba);
        Assert.Single(prenos.Zadosti);
    }

    [Fact]
    public async Task ObnovaProjdeZadostiVydanimPrevzetimAPotvrzenim()
    {
        // The current certificate is valid for 10 more days, and the new one for 730.
        using var stavajici = PokladniCertifikat.Otevrit(Pomocnici.Pkcs12("h", konec: 10), "h");
        var novy = Convert.ToBase64String(Pomocnici.Pkcs12("nove-heslo", konec: 730));
        var potvrzeni = HttpStatusCode.OK;
        // Answers by path: renew returns request r1, status reports ISSUED, claim returns a base64
        // PKCS#12 and its password. The acknowledgment uses potvrzeni, read when each request
        // arrives, so changing it later changes that answer.
        var prenos = new Prenos((zadost, _) => zadost.RequestUri!.AbsolutePath switch
        {
            "/api/request/renew" => Odpoved("""{"reqId": "r1"}"""),
            "/api/request/r1/status" => Odpoved("""{"reqId": "r1", "state": "ISSUED"}"""),
            "/api/request/r1/claim-download" => Odpoved($$"""{"pkcs12": "{{novy}}", "password": "nove-heslo"}"""),
            "/api/request/r1/ack-download" => Odpoved("{}", potvrzeni),
            _ => Odpoved("", HttpStatusCode.NotFound),
        });
        var klient = new HttpClient(prenos);
        using var obnova = new ObnovaCaEet(ProstrediCaEet.Testovaci, klient);

        var vysledek = await obnova.ObnovitAsync(stavajici);

        Assert.True(vysledek.Uspech, vysledek.Chyba);
        Assert.Equal("nove-heslo", vysledek.Heslo);
        Assert.True(vysledek.Certifikat!.PlatnyDo > stavajici.PlatnyDo);
        Assert.Equal(["/api/request/renew", "/api/request/r1/status", "/api/request/r1/claim-download", "/api/request/r1/ack-download"],
            prenos.Zadosti.Select(z => z.Zadost.RequestUri!.AbsolutePath));
        // Each Authorization parameter has three dot-separated parts, the compact JWS shape.
        Assert.All(prenos.Zadosti, z => Assert.Equal(3, z.Zadost.Headers.Authorization!.Parameter!.Split('.').Length));

        // The same client, already used, serves a second renewal whose acknowledgment fails: the
        // new certificate is still handed over.
        potvrzeni = HttpStatusCode.InternalServerError;
        using var znovu = new ObnovaCaEet(ProstrediCaEet.Testovaci, klient);
        var nepotvrzeno = await znovu.ObnovitAsync(stavajici);
        Assert.True(nepotvrzeno.Uspech);
        Assert.Equal("nove-heslo", nepotvrzeno.Heslo);
        Assert.NotNull(nepotvrzeno.Certifikat);
        Assert.StartsWith("Nový certifikát je převzatý", nepotvrzeno.Chyba);
    }

    [Fact]
    public async Task ObnovaOdmitnutaAutoritouNeboProslymCertifikatem()
    {
        // Every request gets 401 with a JSON error.
        var prenos = new Prenos((_, _) => Odpoved("""{"error": "invalid token"}""", HttpStatusCode.Unauthorized));
        using var obnova = new ObnovaCaEet(ProstrediCaEet.Testovaci, new HttpClient(prenos));

        using var platny = PokladniCertifikat.Otevrit(Pomocnici.Pkcs12("h", konec: 10), "h");
        var odmitnuto = await obnova.ObnovitAsync(platny);
        Assert.False(odmitnuto.Uspech);
        Assert.Equal("Certifikační autorita odmítla přihlášení stávajícím certifikátem.", odmitnuto.Chyba);
        Assert.Contains("401", odmitnuto.CoSTim);

        // The certificate expired a day ago. It is rejected before any request is sent, so the
        // list still holds only the request from the first attempt.
        using var prosly = PokladniCertifikat.Otevrit(Pomocnici.Pkcs12("h", zacatek: -30, konec: -1), "h");
        Assert.Equal("Stávající certifikát už není platný.", (await obnova.ObnovitAsync(prosly)).Chyba);
        Assert.Single(prenos.Zadosti);
    }
}
