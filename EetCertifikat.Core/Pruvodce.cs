using EetCertifikat.Core.Certifikat;
using EetCertifikat.Core.Databaze;
using EetCertifikat.Core.Nastaveni;
using EetCertifikat.Core.Prostredi;
using EetCertifikat.Core.Zpravy;

namespace EetCertifikat.Core;

/// <summary>Přihlašovací údaje do databáze daného prostředí (účet provozu).</summary>
public sealed record PrihlaseniKProvozu(string Jmeno, string Heslo);

/// <summary>
/// Průvodce zpracováním jednoho provozu: připojí se k jeho databázi, přihlásí se,
/// zkontroluje nový certifikát a nahraje jej jen tehdy, když to kontrola dovolí.
///
/// <para>Kroky se hlásí do <see cref="FrontaZprav"/> se jménem provozu, takže práce může
/// běžet na pozadí, zatímco UI vykresluje průběh.</para>
/// </summary>
public sealed class Pruvodce
{
    private readonly OtevritSpojeni _otevrit;

    public Pruvodce(FrontaZprav fronta, OtevritSpojeni? otevrit = null)
    {
        // Without an injected opener, the connection opens with null as the second argument.
        _otevrit = otevrit ?? ((p, ct) => ProvozSpojeni.OtevritAsync(p, null, ct));
        Fronta = fronta;
    }

    public FrontaZprav Fronta { get; }

    /// <summary>
    /// Zpracuje jeden provoz. Vrací <c>true</c>, když byl certifikát opravdu nahraný.
    /// Pokud kontrola našla varování, která uživatel ještě nepotvrdil, je stav
    /// <paramref name="provoz"/>u nastavený na <see cref="StavProvozu.Varovani"/>
    /// a volající UI se zeptá uživatele.
    /// </summary>
    /// <param name="cert">Načtený <b>nový</b> certifikát, který se má nahrát.</param>
    /// <param name="prihlaseni">Účet provozu.</param>
    /// <param name="potvrzenoPresVarovani">
    /// Uživatel již potvrdil nahrání i přes varování z kontroly certifikátu
    /// (bez potvrzení se při varování nic nezapisuje).
    /// </param>
    /// <param name="sjednotitPokladny">
    /// Když mají některé pokladny vlastní certifikát a hodnota je true, jejich nastavení
    /// se sjednotí s provozem, aby použily nový certifikát; jinak se jen ohlásí varování.
    /// </param>
    public async Task<bool> ZpracovatProvozAsync(
        Provoz provoz,
        PrihlaseniKProvozu prihlaseni,
        PokladniCertifikat cert,
        bool potvrzenoPresVarovani = false,
        bool sjednotitPokladny = true,
        NastaveniEet? nastaveni = null,
        CancellationToken ct = default)
    {
        provoz.Stav = StavProvozu.Probiha;
        var jmeno = provoz.Nazev;

        try
        {
            Fronta.Krok(jmeno, "Připojuji se k databázi…", provoz.ConnectionStringProZobrazeni);
            // await using closes the connection on every early return and on exceptions.
            await using var spojeni = await _otevrit(provoz, ct);

            var prihlaseno = await spojeni.PrihlasitAsync(prihlaseni.Jmeno, prihlaseni.Heslo, ct);
            if (!prihlaseno.Uspech)
            {
                Fronta.Chyba(jmeno,
                    $"Uživatele „{prihlaseni.Jmeno}“ se nepodařilo přihlásit. "
                    + "Zkontrolujte jméno a heslo; pokud jsou správné, nemá tento účet právo se přihlásit "
                    + "a je potřeba zavolat podporu.",
                    prihlaseno.Detail);
                provoz.Stav = StavProvozu.Chyba;
                return false;
            }
            Fronta.Uspech(jmeno, "Přihlášení proběhlo.");
            // The user is recorded only after a successful login.
            provoz.PosledniUzivatel = prihlaseni.Jmeno;

            // Without an active global parameter set, stop before reading the EIC or writing
            // anything.
            if (await spojeni.ZjistitGlobalniParmidAsync(ct) is null)
            {
                Fronta.Chyba(jmeno,
                    "V databázi není aktivní sada globálních parametrů.",
                    "P_GLOBPARAMS: žádný řádek s ACTIVE = true");
                provoz.Stav = StavProvozu.Chyba;
                return false;
            }

            provoz.EicVDatabazi = await spojeni.PrecistEicAsync(ct);

            var kontrola = KontrolaCertifikatu.Zkontrolovat(cert, provoz.EicVDatabazi);
            foreach (var nalez in kontrola.Nalezy)
            {
                switch (nalez.Zavaznost)
                {
                    case Zavaznost.Chyba:
                        Fronta.Chyba(jmeno, nalez.Hlaska, nalez.CoSTim);
                        break;
                    case Zavaznost.Varovani:
                        Fronta.Varovani(jmeno, nalez.Hlaska, nalez.CoSTim);
                        break;
                }
            }
            if (!kontrola.LzeZapsat)
            {
                provoz.Stav = StavProvozu.Chyba;
                return false;
            }
            // Errors block the write even after confirmation, so they are checked first. Warnings
            // only stop a run that has not been confirmed. The caller asks the user and calls
            // again with potvrzenoPresVarovani set to true.
            if (kontrola.JeVarovani && !potvrzenoPresVarovani)
            {
                provoz.Stav = StavProvozu.Varovani;
                return false;
            }

            var hlaseni = new Progress<string>(t => Fronta.Krok(jmeno, t));
            // Without settings, every value is null except IdJednotky, which always comes from the
            // site and overrides any caller value.
            var nastaveniProvozu = (nastaveni ?? new NastaveniEet(null, null, null, null, null)) with { IdJednotky = provoz.IdJednotky };
            VysledekZapisu vysledek = await spojeni.NahratAsync(
                cert,
                nastaveniProvozu,
                hlaseni,
                ct);

            // Uspech can be false while Zapsano is true when the certificate reached the database
            // but a later step failed. The site is still marked as written so the UI does not
            // treat it as untouched.
            provoz.ZapsanoDoDatabaze = vysledek.Uspech || vysledek.Zapsano;
            provoz.Kontrola = vysledek.Kontrola;

            if (!vysledek.Uspech)
            {
                Fronta.Chyba(jmeno, vysledek.Chyba ?? "Nahrání se nezdařilo.", vysledek.CoSTim);
                provoz.Stav = StavProvozu.Chyba;
                return false;
            }

            Fronta.Uspech(jmeno, "Kontrola proběhla v pořádku, certifikát je nahraný.");
            if (vysledek.Kontrola is { Neshody: { Count: > 0 } neshody })
            {
                Fronta.Varovani(jmeno,
                    "Některé hodnoty se v databázi po uložení liší od zadaných: "
                    + string.Join("; ", neshody) + ".",
                    "zpětná kontrola parametrů sekce EETCZ");
            }

            // Certifikát je sice uložen, ale bez chybějících parametrů není připravený pro odesílání tržeb.
            bool neuplne = false;
            if (vysledek.Chybejici is { Count: > 0 } chybejici)
            {
                Fronta.Varovani(jmeno,
                    "Certifikát je nahraný, ale pro odesílání tržeb ještě chybí: "
                    + string.Join(" a ", chybejici) + ".",
                    "povinné parametry EETCZ\\URL / EETCZ\\IDJEDNOTKY");
                neuplne = true;
            }

            // Pokladny s vlastním certifikátem se sjednotí s nastavením provozu.
            // Když se to nepodaří, není to tvrdá chyba – provoz už je nahraný,
            // výsledek je „varování“.
            IReadOnlyList<PrebijejiciPokladna>? prebijejici = vysledek.Prebijejici;
            if (prebijejici is { Count: > 0 })
            {
                // One register can override several parameters, so names are de-duplicated. A
                // register without a name is shown by its PARMID.
                var nazvy = string.Join(", ", prebijejici.Select(p => p.Nazev ?? $"PARMID {p.Parmid}").Distinct());
                if (!sjednotitPokladny)
                {
                    Fronta.Varovani(jmeno,
                        $"Vlastní certifikát má {prebijejici.Count} nastavení pokladen ({nazvy}) – nový certifikát nepoužijí.",
                        string.Join(", ", prebijejici.Select(p => $"PARMID {p.Parmid} / {p.Parametr}")));
                    provoz.Stav = StavProvozu.Varovani;
                    // The return value is true because the certificate is already stored. Only the
                    // state shows that some registers still use their own certificate.
                    return true;
                }

                Fronta.Krok(jmeno, "Sjednocuji nastavení pokladen: " + nazvy);
                var sjednoceni = await spojeni.SjednotitPokladnyAsync(prebijejici, ct);
                if (!sjednoceni.Uspech)
                {
                    Fronta.Varovani(jmeno, sjednoceni.Chyba ?? "Pokladny se nepodařilo sjednotit.",
                        sjednoceni.CoSTim);
                    provoz.Stav = StavProvozu.Varovani;
                    // A failed unification is reported as a warning, not an error, because the
                    // site's own certificate is already written.
                    return true;
                }

                Fronta.Uspech(jmeno, "Pokladny sjednoceny, všechny použijí nový certifikát.");
            }

            // Neuplny takes precedence over Hotovo even after the registers were unified, because
            // missing URL or unit parameters still prevent sending sales.
            provoz.Stav = neuplne ? StavProvozu.Neuplny : StavProvozu.Hotovo;
            return true;
        }
        catch (OperationCanceledException)
        {
            Fronta.Varovani(jmeno, "Zpracování bylo přerušeno.");
            provoz.Stav = StavProvozu.Ceka;
            return false;
        }
        catch (CertifikatException cex)
        {
            Fronta.Chyba(jmeno, cex.Message, cex.CoSTim);
            provoz.Stav = StavProvozu.Chyba;
            return false;
        }
        catch (Exception ex)
        {
            Fronta.Chyba(jmeno, "Při nahrávání došlo k nečekané chybě.", ex.GetType().Name + ": " + ex.Message);
            provoz.Stav = StavProvozu.Chyba;
            return false;
        }
    }
}
