/*
 * Checks the parameter catalog: the embedded copy, its lookups, groups and dependencies, narrowing
 * it to known keys, and a file given beside the program that takes precedence.
 */
using EetCertifikat.Core.Nastaveni;

namespace EetCertifikat.Testy;

/// <summary>
/// OknoTesty writes a catalog file beside the program, so sharing this collection keeps both
/// classes from running at the same time.
/// </summary>
[Collection("katalog vedle programu")]
public class KatalogTesty
{
    [Fact]
    public void VlozenyPopisParametruNabidneSpousteciAOstatniVeSkupinach()
    {
        var katalog = KatalogParametru.Nacist();

        // No file lies beside the program here, so the copy embedded in the program is loaded.
        Assert.Equal("kopie v programu", katalog.Puvod);
        Assert.Equal(["CERTIFIKAT", "PRIVATNIKLIC", "EIC", "URL", "IDJEDNOTKY", "STAV"], katalog.Spousteci.Select(p => p.Klic2));
        // The lookup accepts the short key in lowercase.
        var url = katalog.NajitPolozku("url")!;
        Assert.True(url.VlastniHodnota);
        Assert.Contains(url.Moznosti, m => m.Hodnota == "https://pg.trzbyeet.gov.cz/eet/services/EETServiceSOAP/v4");
        Assert.Equal(TypHodnoty.Vycet, katalog.NajitPolozku("STAV")!.Typ);
        Assert.Equal("2", katalog.NajitPolozku("STAV")!.Pevna!.Hodnota);
        Assert.Equal(TypHodnoty.Tajemstvi, katalog.NajitPolozku("PRIVATNIKLIC")!.Typ);
        Assert.Null(katalog.NajitPolozku("RECEPTNASLCERPANI"));
        Assert.Equal(ZdrojSeznamu.TrasyPenez, katalog.NajitPolozku("NEEVIDTRASYPENEZ")!.Zdroj);

        // The dependency's parent enum offers value 4. The condition holds for 3 but not for 1.
        var skupina = katalog.NajitPolozku("SKUPZAKPLATBAKONTO")!.Zavislost!;
        Assert.Contains(katalog.NajitPolozku(skupina.Klic2Rodice)!.Vycet, v => v.Hodnota == 4);
        Assert.True(skupina.Splnena("3"));
        Assert.False(skupina.Splnena("1"));

        var eicPoverujiciho = katalog.NajitPolozku("EICPOVERUJICIHO")!;
        Assert.True(eicPoverujiciho.TvarSedi("CZ1234567890"));
        Assert.False(eicPoverujiciho.TvarSedi("1234567890"));

        Assert.Equal(["Co se eviduje", "Číslování a fiskalizace účtů", "Evidence za jiného poplatníka", "Odesílání na pozadí"],
            katalog.SkupinyOstatnich.Select(s => s.Nazev));
    }

    [Fact]
    public void OmezeniNaZnameKliceNechaNevypustitelne()
    {
        // Omezit keeps the launching items plus the listed keys. It returns the skipped ones under
        // their full EETCZ\ key.
        var (omezeny, preskoceno) = KatalogParametru.Nacist().Omezit(["STAV", "PLATBAKONTO"]);

        Assert.Equal(["CERTIFIKAT", "PRIVATNIKLIC", "EIC", "URL", "IDJEDNOTKY", "STAV", "PLATBAKONTO"],
            omezeny.Polozky.Select(p => p.Klic2));
        Assert.Contains("EETCZ\\UCTYVEN", preskoceno);
        Assert.Equal("kopie v programu", omezeny.Puvod);
    }

    [Fact]
    public void SouborVedleProgramuMaPrednostAPoskozenyHlasi()
    {
        var slozka = Pomocnici.Slozka();
        var soubor = Path.Combine(slozka, "eetcz-parametry.json");
        // Inside the raw literal, "\\" is a JSON escape, so the key read is EETCZ\URL with one
        // backslash.
        File.WriteAllText(soubor, """{"polozky": [{"klic": "EETCZ\\URL", "nazev": "Adresa", "spousteci": true}]}""");
        var katalog = KatalogParametru.Nacist(soubor);
        Assert.Equal(soubor, katalog.Puvod);
        Assert.Equal("Adresa", Assert.Single(katalog.Polozky).Nazev);

        // Invalid JSON gives a KatalogException with a fixed message, not a parser exception.
        File.WriteAllText(soubor, "{ nedopsané");
        var chyba = Assert.Throws<KatalogException>(() => KatalogParametru.Nacist(soubor));
        Assert.Equal("Popis parametrů EET je poškozený.", chyba.Message);
    }
}
