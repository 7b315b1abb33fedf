/*
 * Checks that the installation is found, and why it is not found, using the repository's sample
 * installation and small folders built in temporary storage. It also checks how Manazer.ini
 * sections become operations (Provoz) with connection strings.
 */
using EetCertifikat.Core.Databaze;
using EetCertifikat.Core.Prostredi;

namespace EetCertifikat.Testy;

public class HledaniTesty
{
    [Fact]
    public void NajdeInstalaciAPrectePrivozyZManazerIni()
    {
        var vysledek = HledacInstalace.Najit(Pomocnici.StubInstalace);

        Assert.True(vysledek.Naslo);
        var instalace = Assert.Single(vysledek.Instalace);
        Assert.Equal("zadaná složka", instalace.JakNalezeno);
        Assert.Equal(["Bar U Lípy", "Sklad (starší databáze)"], instalace.Provozy.Select(p => p.Nazev));
        // The trailing space stops the older database name lanrivan_eet_stara from also matching.
        Assert.Contains("dbname=lanrivan_eet ", instalace.Provozy[0].ConnectionString);
        // The display form hides the password, while the real ConnectionString keeps it.
        Assert.Contains("password=*****", instalace.Provozy[0].ConnectionStringProZobrazeni);
        Assert.DoesNotContain("password=lanrivan", instalace.Provozy[0].ConnectionStringProZobrazeni);
        Assert.Equal("KASA01", instalace.Provozy[0].KlientAppKlic);
    }

    [Fact]
    public void DuvodyNenalezeni()
    {
        // A folder with ASWpkg.bpl and Lanrivan3.dlr is reported as an old version, even though
        // its ini holds an operation.
        var lanrivan3 = Pomocnici.Slozka();
        File.WriteAllText(Path.Combine(lanrivan3, "ASWpkg.bpl"), "");
        File.WriteAllText(Path.Combine(lanrivan3, "Lanrivan3.dlr"), "");
        File.WriteAllText(Path.Combine(lanrivan3, "Manazer.ini"), "[A]\nTitle=A\nDB=host=x\n");
        Assert.Equal(DuvodNenalezeni.StaraVerze, HledacInstalace.Najit(lanrivan3).Duvod);

        var bezIni = Pomocnici.Slozka();
        File.WriteAllText(Path.Combine(bezIni, "ASWpkg.bpl"), "");
        var vysledek = HledacInstalace.Najit(bezIni);
        Assert.False(vysledek.Naslo);
        Assert.Equal(DuvodNenalezeni.ChybiIni, vysledek.Duvod);

        // The file name is lowercase here. The result is IniBezProvozu and not ChybiIni, so the
        // ini is still found. Neither section has a DB entry, so no operation is read.
        var bezProvozu = Pomocnici.Slozka();
        File.WriteAllText(Path.Combine(bezProvozu, "ASWpkg.bpl"), "");
        File.WriteAllText(Path.Combine(bezProvozu, "manazer.ini"), "[DEFAULT]\nTitle=Výchozí\n[Ostatni]\nJazyk=CZ\n");
        Assert.Equal(DuvodNenalezeni.IniBezProvozu, HledacInstalace.Najit(bezProvozu).Duvod);

        // An empty folder fails at the first check, because ASWpkg.bpl is missing.
        Assert.Equal(DuvodNenalezeni.NenalezenBpl, HledacInstalace.Najit(Pomocnici.Slozka()).Duvod);
    }

    [Fact]
    public void ManazerIniSpojiSekciDbANahradiTitulekJmenemAplikace()
    {
        var slozka = Pomocnici.Slozka();
        var ini = Path.Combine(slozka, "Manazer.ini");
        // Windows-1250 without BOM, as older installations write it.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // The empty Title is replaced by AppName. The keys of the [Kuchyň.DB] section are joined
        // in order. The section-specific [Kuchyň.INIT.Kasa] wins over the general [INIT.Kasa].
        File.WriteAllText(ini, "[Kuchyň]\r\nTitle=\r\nAppName=Kasa\r\n[Kuchyň.DB]\r\nhost=db\r\nport=5433\r\npassword=taj'ne\r\nsslmode=verify-full\r\n" +
            "[Kuchyň.INIT.Kasa]\r\nKlient=KUCH\r\n[INIT.Kasa]\r\nKlient=OBECNY\r\n", System.Text.Encoding.GetEncoding(1250));

        var provoz = Assert.Single(ManazerIni.NacistProvozy(ini));

        Assert.Equal("Kuchyň", provoz.Sekce);
        Assert.Equal("Kasa", provoz.Nazev);
        Assert.Equal("host=db;port=5433;password=taj'ne;sslmode=verify-full", provoz.ConnectionString);
        Assert.Equal("host=db port=5433 password=***** sslmode=verify-full", provoz.ConnectionStringProZobrazeni);
        // Converting to the Npgsql form keeps the port, SSL mode and the apostrophe in the
        // password.
        var npgsql = new Npgsql.NpgsqlConnectionStringBuilder(LanrivanDb.PrevestConnectionString(provoz.ConnectionString));
        Assert.Equal(("db", 5433, "taj'ne", Npgsql.SslMode.VerifyFull), (npgsql.Host, npgsql.Port, npgsql.Password, npgsql.SslMode));
        Assert.Equal("KUCH", provoz.KlientAppKlic);
    }
}
