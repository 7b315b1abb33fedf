using EetCertifikat.Core.Certifikat;
using EetCertifikat.Core.Eet;

namespace EetCertifikat.Testy;

public class CertifikatTesty
{
    private const string Playground = "https://pg.trzbyeet.gov.cz/eet/services/EETServiceSOAP/v4";
    private const string Ostra = "https://trzbyeet.gov.cz/eet/services/EETServiceSOAP/v4";

    [Fact]
    public void NactePkcs12SRetezcemAProjdeKontrolou()
    {
        using var cert = PokladniCertifikat.Otevrit(Pomocnici.Pkcs12("tajne"), "tajne");

        Assert.Equal("CZ00000019", cert.Eic);
        Assert.True(cert.EicMaPlatnyTvar);
        Assert.True(cert.Neprodukcni);
        Assert.Single(cert.RetezCa);
        Assert.StartsWith("-----BEGIN PRIVATE KEY-----", cert.PrivatniKlicPem);
        var kontrola = KontrolaCertifikatu.Zkontrolovat(cert, "CZ 0000 0019");
        Assert.True(kontrola.LzeZapsat);
        Assert.False(kontrola.JeVarovani);
    }

    [Fact]
    public void SpatneHesloHlasiSrozumitelne()
    {
        var chyba = Assert.Throws<CertifikatException>(() => PokladniCertifikat.Otevrit(Pomocnici.Pkcs12("tajne"), "jine"));

        Assert.Equal("Heslo k certifikátu nesouhlasí, nebo je soubor poškozený.", chyba.Message);
        Assert.Contains("portál", chyba.CoSTim);
    }

    [Fact]
    public void KontrolaHlidaPlatnostAPoplatnika()
    {
        using var prosly = PokladniCertifikat.Otevrit(Pomocnici.Pkcs12("h", zacatek: -30, konec: -1), "h");
        var nalez = Assert.Single(KontrolaCertifikatu.Zkontrolovat(prosly).Nalezy, n => n.Nazev == "Platnost");
        Assert.Equal(Zavaznost.Chyba, nalez.Zavaznost);
        Assert.False(KontrolaCertifikatu.Zkontrolovat(prosly).LzeZapsat);

        using var koncici = PokladniCertifikat.Otevrit(Pomocnici.Pkcs12("h", konec: 10), "h");
        Assert.Contains(KontrolaCertifikatu.Zkontrolovat(koncici).Nalezy, n => n is { Nazev: "Platnost", Zavaznost: Zavaznost.Varovani });

        using var cizi = PokladniCertifikat.Otevrit(Pomocnici.Pkcs12("h"), "h");
        var kontrola = KontrolaCertifikatu.Zkontrolovat(cizi, "CZ11111111");
        Assert.True(kontrola.LzeZapsat);
        Assert.Contains(kontrola.Nalezy, n => n is { Nazev: "Poplatník", Zavaznost: Zavaznost.Varovani });
    }

    [Fact]
    public void MistniOvereniPodepiseZkusebniZpravuAPodpisSedi()
    {
        using var cert = PokladniCertifikat.Otevrit(Pomocnici.Pkcs12("h"), "h");

        var vysledek = MistniOvereni.Overit(cert, " 1234 ", Playground);

        Assert.True(vysledek.LzeZapsat, string.Join("; ", vysledek.Nalezy.Select(n => n.Hlaska)));
        Assert.Contains(vysledek.Nalezy, n => n is { Nazev: "Podpis zprávy", Zavaznost: Zavaznost.Ok });
    }

    [Fact]
    public void MistniOvereniOdhaliRozporProstrediAChybnouJednotku()
    {
        using var cert = PokladniCertifikat.Otevrit(Pomocnici.Pkcs12("h"), "h");

        var vysledek = MistniOvereni.Overit(cert, "0", Ostra);

        Assert.Contains(vysledek.Nalezy, n => n is { Nazev: "Prostředí", Zavaznost: Zavaznost.Chyba });
        Assert.Contains(vysledek.Nalezy, n => n is { Nazev: "Evidenční jednotka", Zavaznost: Zavaznost.Chyba });
        Assert.DoesNotContain(vysledek.Nalezy, n => n.Nazev == "Datová zpráva");
    }

    [Fact]
    public void PozmenenaZpravaPodpisemNeprojde()
    {
        using var cert = PokladniCertifikat.Otevrit(Pomocnici.Pkcs12("h"), "h");
        var obalka = PodpisWsSecurity.Sestavit(ZkusebniOdeslani.Udaje(cert.Eic, 1234), cert);
        Assert.True(PodpisWsSecurity.Overit(obalka));

        Assert.False(PodpisWsSecurity.Overit(obalka.Replace("celk_trzba=\"1.00\"", "celk_trzba=\"9.00\"")));
    }
}
