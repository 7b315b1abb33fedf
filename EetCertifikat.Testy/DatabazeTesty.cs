using EetCertifikat.Core;
using EetCertifikat.Core.Certifikat;
using EetCertifikat.Core.Databaze;
using EetCertifikat.Core.Nastaveni;
using EetCertifikat.Core.Prostredi;
using EetCertifikat.Core.Zpravy;

namespace EetCertifikat.Testy;

/// <summary>Proti stand-inu databáze ze stubs/, obě verze: s konfigurační funkcí i bez ní.</summary>
[Collection("databáze")]
public class DatabazeTesty
{
    private const string Playground = "https://pg.trzbyeet.gov.cz/eet/services/EETServiceSOAP/v4";

    private static async Task<IProvozSpojeni> PrihlasitAsync(DocasnaDatabaze db, string jmeno = "spravce")
    {
        var spojeni = await ProvozSpojeni.OtevritAsync(db.Provoz());
        Assert.True((await spojeni.PrihlasitAsync(jmeno, jmeno)).Uspech);
        return spojeni;
    }

    [Fact]
    public async Task PrihlaseniSpravnymASpatnymHeslem()
    {
        await using var db = await DocasnaDatabaze.ZAsync(DocasnaDatabaze.SFunkci);
        await using var spojeni = await ProvozSpojeni.OtevritAsync(db.Provoz());

        var spatne = await spojeni.PrihlasitAsync("spravce", "spatne");
        Assert.False(spatne.Uspech);
        Assert.StartsWith("ASWER:", spatne.Detail);

        Assert.True((await spojeni.PrihlasitAsync("spravce", "spravce")).Uspech);
    }

    [Theory]
    [InlineData(DocasnaDatabaze.SFunkci)]
    [InlineData(DocasnaDatabaze.BezFunkce)]
    public async Task PripravenostBezPravaNaTrzbyANaRdOdmitnuta(string sablona)
    {
        await using var db = await DocasnaDatabaze.ZAsync(sablona);
        await using (var cisnik = await PrihlasitAsync(db, "cisnik"))
        {
            var bezPrava = await cisnik.OveritPripravenostAsync();
            Assert.False(bezPrava.Smi);
            Assert.Contains("Zobrazovat tržby neomezenou dobu zpět", bezPrava.Duvod);
        }

        await using (var spravce = await PrihlasitAsync(db))
            Assert.True((await spravce.OveritPripravenostAsync()).Smi);

        await db.SqlAsync("update admin_config.C_DATABASE set DBNAME = current_database() where DBTYPE = 'RD'");
        await using var naRd = await PrihlasitAsync(db);
        var rd = await naRd.OveritPripravenostAsync();
        Assert.False(rd.Smi);
        Assert.Equal("Jste připojení ke vzdálené databázi (RD).", rd.Duvod);
    }

    [Theory]
    [InlineData(DocasnaDatabaze.SFunkci)]
    [InlineData(DocasnaDatabaze.BezFunkce)]
    public async Task CteStavHodnotyKliceASeznamy(string sablona)
    {
        await using var db = await DocasnaDatabaze.ZAsync(sablona);
        await using var spojeni = await PrihlasitAsync(db);

        var stav = await spojeni.ZjistitStavAsync();
        Assert.False(stav.PluginAktivni);
        Assert.Equal(0, stav.Rezim);
        Assert.False(stav.MaCertifikat);
        Assert.Equal(1, await spojeni.ZjistitGlobalniParmidAsync());

        var hodnoty = await spojeni.PrecistVsechnyAsync(["PLATBAKONTO", "URL"]);
        Assert.Equal("1", hodnoty["PLATBAKONTO"]);
        Assert.Null(hodnoty["URL"]);

        var klice = await spojeni.ZnameKliceAsync();
        Assert.Contains("IDJEDNOTKY", klice);
        Assert.Equal(sablona == DocasnaDatabaze.SFunkci, klice.Contains("LIMITUPOZORNENINEODESLANADATA"));

        var trasy = await spojeni.NacistSeznamAsync(ZdrojSeznamu.TrasyPenez);
        Assert.True(trasy.Pouzitelny);
        Assert.Contains(trasy.Polozky, p => p.Klic == "HOT");
        Assert.DoesNotContain(trasy.Polozky, p => p.Klic == "ZALOHA");
        var rady = await spojeni.NacistSeznamAsync(ZdrojSeznamu.CiselneRady);
        Assert.Equal(["UCTY"], rady.Polozky.Select(p => p.Klic));
    }

    [Fact]
    public async Task SeznamBezOpravneniJePrazdnyAHlasiProc()
    {
        await using var db = await DocasnaDatabaze.ZAsync(DocasnaDatabaze.BezFunkce);
        await using var spojeni = await PrihlasitAsync(db, "ucetni");

        var trasy = await spojeni.NacistSeznamAsync(ZdrojSeznamu.TrasyPenez);

        Assert.False(trasy.MaOpravneni);
        Assert.Empty(trasy.Polozky);
        Assert.Contains("nemáte v Septimu oprávnění", trasy.ProcNejde);
    }

    [Theory]
    [InlineData(DocasnaDatabaze.SFunkci, "UCTY2", true)]
    [InlineData(DocasnaDatabaze.BezFunkce, "FISSEQ2", null)]
    public async Task PruvodceUloziNastaveniZkontrolujeHoASjednotiPokladny(string sablona, string rada, bool? rozsifrovatelny)
    {
        await using var db = await DocasnaDatabaze.ZAsync(sablona);
        var provoz = db.Provoz();
        provoz.IdJednotky = "1234";
        using var cert = PokladniCertifikat.Otevrit(Pomocnici.Pkcs12("heslo"), "heslo");
        var fronta = new FrontaZprav();
        var zpravy = new List<string>();
        fronta.Pribyla += z => { lock (zpravy) zpravy.Add(z.ProUzivatele); };
        var nastaveni = new NastaveniEet(Playground, null, new Dictionary<string, string> { ["PLATBAKONTO"] = "2", ["URL"] = "" },
            """{"includeTips": true, "sendingSide": "consolidated"}""", [new NavrzenaRada("UCTY", "Účty", true)]);

        var zapsano = await new Pruvodce(fronta).ZpracovatProvozAsync(provoz, new PrihlaseniKProvozu("spravce", "spravce"),
            cert, nastaveni: nastaveni);

        Assert.True(zapsano, string.Join("\n", zpravy));
        Assert.Equal(StavProvozu.Hotovo, provoz.Stav);
        Assert.False(fronta.ObsahujeChybu);
        var kontrola = provoz.Kontrola!;
        Assert.Equal(rozsifrovatelny, kontrola.KlicRozsifrovatelny);
        Assert.Empty(kontrola.Neshody);
        Assert.Contains($"IDENTCISELRADAFISKALUCTY = {rada}", kontrola.Overeno);
        Assert.Contains("PLATBAKONTO = 2", kontrola.Overeno);

        await using var spojeni = await PrihlasitAsync(db);
        var stav = await spojeni.ZjistitStavAsync();
        Assert.True(stav.PluginAktivni);
        Assert.Equal(("CZ00000019", "1234"), (stav.Eic, stav.IdJednotky));
        Assert.Contains("\"includeTips\": true", stav.KonfiguracePluginu);
        Assert.Contains("\"clientApp\"", stav.KonfiguracePluginu);
        Assert.Equal(Playground, (await spojeni.PrecistVsechnyAsync(["URL"]))["URL"]);
        Assert.Equal(true, await db.SqlAsync("""
            select HODNOTA like '-----BEGIN PGP MESSAGE-----%' from admin_lanrivan.P_PARAMETRYITEM
            where PARMID = 1 and PADIID = (select PADIID from admin_lanrivan.P_PARAMDEF where KLIC = 'EETCZ\PRIVATNIKLIC')
            """));
        // The register's own certificate was cleared, so it uses the one just stored.
        Assert.Equal(0L, await db.SqlAsync("select count(*) from admin_lanrivan.P_PARAMETRYITEM where PARMID = 2"));
    }

    [Fact]
    public async Task OdmitnutiFunkceDojdeKUzivateliANicSeNeulozi()
    {
        await using var db = await DocasnaDatabaze.ZAsync(DocasnaDatabaze.SFunkci);
        await using var spojeni = await PrihlasitAsync(db);
        Assert.True((await spojeni.OveritPripravenostAsync()).Smi);
        using var cert = PokladniCertifikat.Otevrit(Pomocnici.Pkcs12("heslo"), "heslo");

        // Meanwhile the database became a remote one of a replication; the function refuses.
        await db.SqlAsync("update admin_config.C_DATABASE set DBNAME = current_database() where DBTYPE = 'RD'");
        var vysledek = await spojeni.NahratAsync(cert, new NastaveniEet(Playground, "1"));

        Assert.False(vysledek.Uspech);
        Assert.Equal("Jste připojení ke vzdálené databázi (RD).", vysledek.Chyba);
        Assert.Contains("konsolidované databázi", vysledek.CoSTim);
        Assert.Equal(0L, await db.SqlAsync(
            "select count(*) from admin_lanrivan.P_PARAMETRYITEM i join admin_lanrivan.P_PARAMDEF d using (PADIID) where d.KLIC = 'EETCZ\\CERTIFIKAT'"));
    }

    [Fact]
    public async Task SelhanyZapisDoTabulekRekneKtereNoveRadyZustaly()
    {
        await using var db = await DocasnaDatabaze.ZAsync(DocasnaDatabaze.BezFunkce);
        await db.SqlAsync("""
            create function admin_lanrivan.ODMITNOUT() returns trigger language plpgsql as $$
            begin raise exception 'zápis odmítnut'; end $$;
            create trigger ODMITNOUT before insert on admin_lanrivan.P_PARAMETRYITEM
              for each row execute function admin_lanrivan.ODMITNOUT();
            """);
        await using var spojeni = await PrihlasitAsync(db);
        using var cert = PokladniCertifikat.Otevrit(Pomocnici.Pkcs12("heslo"), "heslo");

        var vysledek = await spojeni.NahratAsync(cert,
            new NastaveniEet(Playground, "1", NoveRady: [new NavrzenaRada("UCTY", "Účty", true)]));

        Assert.False(vysledek.Uspech);
        Assert.Equal("zápis odmítnut", vysledek.Chyba);
        Assert.Equal("Nastavení se neuložilo. V databázi zůstaly jen nově založené číselné řady: " +
                     "„EET 2.0 – fiskalizované účty 2“ (FISSEQ2).", vysledek.CoSTim);
        Assert.Equal(1L, await db.SqlAsync("select count(*) from admin_base.B_SEQUENCE where KEY = 'FISSEQ2'"));
    }

    [Fact]
    public async Task ZalozeniRadyNaObsazenemKliciVezmeDalsiVolny()
    {
        await using var db = await DocasnaDatabaze.ZAsync(DocasnaDatabaze.BezFunkce);
        await using var lanrivan = await LanrivanDb.PripojitAsync(db.LibpqSpojeni);
        Assert.True((await lanrivan.PrihlasitAsync("spravce", "spravce")).Uspech);

        var vysledek = await new CiselneRady(lanrivan).ZalozitAsync(new NavrzenaRada("UCTY", "Nové účty", true));

        Assert.True(vysledek.Uspech, vysledek.Chyba);
        Assert.Equal(new PolozkaSeznamu("FISSEQ2", "EET 2.0 – fiskalizované účty 2"), vysledek.Rada);
    }
}
