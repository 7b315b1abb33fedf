/*
 * Loads the catalogue of parameter definitions from JSON and adds the fixed extras kept in this
 * class: list sources, dependencies, fixed values, confirmations and explanation overrides. Nacist
 * chooses the source, Precist deserializes it through the source-generated context and turns JSON
 * errors into KatalogException, and Sestavit drops blank and hidden keys and builds one
 * DefiniceParametru per entry. Puvod is assigned after construction, and Omezit passes it on to
 * the narrowed copy it returns. SkupinyOstatnich sorts the non-startup parameters into display
 * groups, following the order of SkupinyDefinice.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace EetCertifikat.Core.Nastaveni;

/// <summary>
/// Popis parametrů EET, se kterým průvodce pracuje.
///
/// Hodnoty tu nejsou vypsané ručně: načítají se z JSONu, co kopíruje vzorový
/// konfigurační soubor Septimu.
/// </summary>
public sealed partial class KatalogParametru
{
    /// <summary>Datum zahájení evidence v podobě, v jaké se ukazuje v textech.</summary>
    public const string DatumZahajeniText = "1. 1. 2027";

    /// <summary>
    /// Holds the source text, either the file path or "kopie v programu". Precist sets it and
    /// Omezit copies it.
    /// </summary>
    public string Puvod { get; private set; } = "";

    /// <summary>
    /// The constructor is private, so instances come only from Nacist (through Sestavit) or from
    /// Omezit.
    /// </summary>
    private KatalogParametru(IReadOnlyList<DefiniceParametru> polozky)
    {
        Polozky = polozky;
    }

    /// <summary>Všechny načtené položky kromě skrytých.</summary>
    public IReadOnlyList<DefiniceParametru> Polozky { get; }

    /// <summary>Parametry, které jsou v datech označené jako spouštěcí.</summary>
    public IEnumerable<DefiniceParametru> Spousteci => Polozky.Where(p => p.Spousteci);

    /// <summary>Všechny parametry, které nejsou spouštěcí.</summary>
    public IEnumerable<DefiniceParametru> Ostatni => Polozky.Where(p => !p.Spousteci);

    /// <summary>Najde definici podle jejího názvu v datech, např. EETCZ\NEEVIDTRASYPENEZ.</summary>
    public DefiniceParametru? Najit(string klic) => Polozky.FirstOrDefault(p => p.Klic == klic);

    /// <summary>
    /// Najde definici podle druhého klíče, kterým se parametr adresuje při nastavování.
    /// </summary>
    public DefiniceParametru? NajitPolozku(string klic2)
        => Polozky.FirstOrDefault(p => string.Equals(p.Klic2, klic2, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Ponechá jenom parametry, jejichž druhý klíč je mezi známými. Nevypustitelné
    /// parametry zůstanou vždy.
    /// </summary>
    /// <returns>Omezený katalog a klíče parametrů, které byly přeskočeny.</returns>
    public (KatalogParametru Katalog, IReadOnlyList<string> Preskoceno) Omezit(IReadOnlyCollection<string> znameKlic2)
    {
        // Both the known keys and Nevypustitelne compare Klic2 case-insensitively, so a known key
        // "url" keeps an item whose Klic2 is "URL".
        var zname = new HashSet<string>(znameKlic2, StringComparer.OrdinalIgnoreCase);
        // This filter and the next one are exact complements, so each item lands in exactly one of
        // the two lists. For example, with items CERTIFIKAT, STAV and PLATBAKONTO and known keys
        // {"platbakonto"}, CERTIFIKAT and PLATBAKONTO are kept and STAV is skipped.
        var ponechat = Polozky.Where(p => zname.Contains(p.Klic2) || Nevypustitelne.Contains(p.Klic2)).ToList();
        // Skipped items are reported by their full Klic, such as EETCZ\STAV, not by Klic2.
        var preskoceno = Polozky.Where(p => !zname.Contains(p.Klic2) && !Nevypustitelne.Contains(p.Klic2))
            .Select(p => p.Klic).ToList();
        // Puvod is copied so that the narrowed catalogue still reports the same source.
        return (new KatalogParametru(ponechat) { Puvod = Puvod }, preskoceno);
    }

    /// <summary>
    /// These are matched against Klic2 and survive Omezit even when the known-key list lacks them.
    /// </summary>
    static readonly HashSet<string> Nevypustitelne = new(StringComparer.OrdinalIgnoreCase)
    {
        "CERTIFIKAT", "PRIVATNIKLIC", "EIC", "URL", "IDJEDNOTKY"
    };

    /// <summary>
    /// Ostatní parametry rozdělené do skupin podle jejich definice. Skupina, do které
    /// nepatří žádný parametr, se vynechá; co nepatří do žádné, skončí ve skupině Ostatní.
    /// </summary>
    public IReadOnlyList<SkupinaParametru> SkupinyOstatnich
    {
        get
        {
            // This is a working copy of the non-startup parameters. Each parameter is removed once
            // a group claims it, so the first group that lists a key wins and no parameter appears
            // twice.
            var zbyva = Ostatni.ToList();
            var vysledek = new List<SkupinaParametru>();
            foreach (var (nadpis, popis, klice) in SkupinyDefinice)
            {
                // Walks the group's keys in their defined order and picks the first remaining
                // parameter whose Klic2 matches. Keys with no match give null, which OfType drops,
                // so a group's order follows SkupinyDefinice rather than the catalogue.
                var patri = klice.Select(k => zbyva.FirstOrDefault(p => string.Equals(p.Klic2, k, StringComparison.OrdinalIgnoreCase)))
                    .OfType<DefiniceParametru>().ToList();
                // A group that matched no parameter is left out entirely.
                if (patri.Count == 0) continue;
                foreach (var p in patri) zbyva.Remove(p);
                // The confirmation is looked up by the exact heading text and is null when there
                // is none.
                vysledek.Add(new SkupinaParametru(nadpis, popis, patri,
                    PotvrzeniSkupin.GetValueOrDefault(nadpis)));
            }
            // Leftovers keep their catalogue order and go into "Ostatní", which has no description
            // or confirmation. The whole grouping is recomputed on each access.
            if (zbyva.Count > 0)
                vysledek.Add(new SkupinaParametru("Ostatní", "", zbyva, null));
            return vysledek;
        }
    }

    public static KatalogParametru Nacist(string? cesta = null)
    {
        // An explicit path replaces the default one under AppContext.BaseDirectory.
        cesta ??= Path.Combine(AppContext.BaseDirectory, "parametry", "eetcz-parametry.json");

        // Soubor vedle programu má přednost před kopií vloženou do programu.
        if (File.Exists(cesta))
            return Precist(File.ReadAllText(cesta), cesta);

        // The embedded copy is used only when the file does not exist. A file that exists but is
        // broken makes Precist throw and does not fall back.
        var vlozeny = Vlozeny();
        if (vlozeny is not null)
            return Precist(vlozeny, "kopie v programu");

        // Bez katalogu nejde ukázat, co je v konfiguraci za parametr.
        throw new KatalogException("Chybí popis parametrů EET.",
            $"Není ani v {cesta}, ani uvnitř programu. Vypadá to na poškozenou dodávku — stáhněte ji prosím znovu.");
    }

    /// <summary>Popis parametrů vložený do programu jako zdroj; null, když chybí.</summary>
    static string? Vlozeny()
    {
        // The resource name must match exactly. A missing resource gives a null stream, and the
        // method then returns null.
        using var proud = typeof(KatalogParametru).Assembly.GetManifestResourceStream("eetcz-parametry.json");
        if (proud is null) return null;
        using var ctenar = new StreamReader(proud);
        return ctenar.ReadToEnd();
    }

    private static KatalogParametru Precist(string obsah, string puvod)
    {
        // KatalogException thrown inside this block is not a JsonException, so the "empty" and "no
        // parameter" errors pass through unchanged. Only parser errors are rewrapped, with the
        // original kept as the inner exception.
        try
        {
            // Katalog se čte přes kontext zdrojového generování, bez reflexe.
            var data = JsonSerializer.Deserialize(obsah, KatalogJson.Default.Soubor)
                ?? throw new KatalogException("Popis parametrů EET je prázdný.", $"Zdroj: {puvod}");
            // Sestavit builds the catalogue first and Puvod is set afterwards, because the
            // constructor takes only the items.
            var katalog = Sestavit(data, puvod);
            katalog.Puvod = puvod;
            return katalog;
        }
        catch (JsonException exc)
        {
            throw new KatalogException("Popis parametrů EET je poškozený.", $"Zdroj: {puvod}. {exc.Message}", exc);
        }
    }

    private static KatalogParametru Sestavit(Soubor data, string cesta)
    {
        // A null or empty list is rejected here. A list that holds only blank or hidden entries
        // still produces an empty catalogue without error.
        if (data.Polozky is null or { Count: 0 })
            throw new KatalogException("Soubor s popisem parametrů neobsahuje žádný parametr.", $"Soubor: {cesta}");

        var polozky = new List<DefiniceParametru>();
        foreach (var p in data.Polozky)
        {
            // Hidden keys are matched by full Klic with the default case-sensitive comparer.
            if (string.IsNullOrWhiteSpace(p.Klic) || Skryte.Contains(p.Klic)) continue;

            // A key that is missing from Seznamy gets ZdrojSeznamu.Zadny and false for backward
            // compatibility.
            var (zdroj, zpetna) = Seznamy.TryGetValue(p.Klic, out var seznam) ? seznam : (ZdrojSeznamu.Zadny, false);
            // A missing enum list stays null and an empty one stays empty; missing descriptions
            // become "".
            var vycet = p.Vycet?.Select(v => new VyctovaHodnota(v.Hodnota, v.Popis ?? "")).ToList();
            // Klic2 falls back to the part after the last backslash, so "EETCZ\URL" gives "URL",
            // and Nazev falls back to Klic. An entry in Vysvetleni overrides the JSON popis.
            // Zavislosti and Pevne are looked up by full Klic.
            polozky.Add(new DefiniceParametru(
                p.Klic, p.Klic2 ?? p.Klic.Split('\\').Last(), p.Nazev ?? p.Klic,
                PrevestTyp(p.Typ, vycet is { Count: > 0 }), p.Spousteci,
                Vysvetleni.GetValueOrDefault(p.Klic) ?? p.Popis ?? "",
                vycet, zdroj, zpetna,
                p.Moznosti?.Select(m => new Moznost(m.Hodnota ?? "", m.Popis ?? "")).ToList(),
                p.VlastniHodnota, p.Vzor, p.NapovedaKTvaru,
                Zavislosti.GetValueOrDefault(p.Klic), Pevne.GetValueOrDefault(p.Klic)));
        }
        return new KatalogParametru(polozky);
    }

    static TypHodnoty PrevestTyp(string? typ, bool maVycet)
    {
        // A non-empty enum list forces Vycet whatever typ says. A null or unknown typ gives Text.
        if (maVycet) return TypHodnoty.Vycet;
        return typ switch
        {
            "cele-cislo" => TypHodnoty.CeleCislo,
            "ano-ne" => TypHodnoty.AnoNe,
            "certifikat" => TypHodnoty.Certifikat,
            "tajemstvi" => TypHodnoty.Tajemstvi,
            _ => TypHodnoty.Text,
        };
    }

    // ---- informace, které k parametrům v datech nejsou --------------------------------

    /// <summary>Parametry, jejichž hodnoty se vybírají ze seznamu, a odkud se seznam bere.</summary>
    static readonly Dictionary<string, (ZdrojSeznamu Zdroj, bool ZpetnaKompatibilita)> Seznamy = new()
    {
        ["EETCZ\\NEEVIDTRASYPENEZ"] = (ZdrojSeznamu.TrasyPenez, true),
        ["EETCZ\\TRASYPENEZNASLCERPANI"] = (ZdrojSeznamu.TrasyPenez, true),
        ["EETCZ\\RECEPTNASLCERPANI"] = (ZdrojSeznamu.Receptury, true),
        ["EETCZ\\SKUPZAKPLATBAKONTO"] = (ZdrojSeznamu.SkupinyZakazniku, false),
        ["EETCZ\\IDENTCISELRADAFISKALUCTY"] = (ZdrojSeznamu.CiselneRady, false),
        ["EETCZ\\IDENTCISELRADANEFISKALUCTY"] = (ZdrojSeznamu.CiselneRady, false),
    };

    /// <summary>Parametry, které se v průvodci nenabízejí.</summary>
    static readonly HashSet<string> Skryte = new()
    {
        "EETCZ\\RECEPTNASLCERPANI",
    };

    /// <summary>Parametry, které mají smysl jen při určité hodnotě jiného parametru.</summary>
    static readonly Dictionary<string, Zavislost> Zavislosti = new()
    {
        ["EETCZ\\SKUPZAKPLATBAKONTO"] = new("PLATBAKONTO",
            ["3", "4"], "Nastavuje se jen u voleb 3 a 4; u ostatních se skupina nepoužije."),
    };

    /// <summary>Parametry, jejichž hodnotu nastavuje průvodce pevně.</summary>
    static readonly Dictionary<string, PevnaHodnota> Pevne = new()
    {
        ["EETCZ\\UCTYVEN"] = new("1", "Ano – fiskalizují se",
            "Nastavuje průvodce; měnit se nedá. Účet s příznakem VEN je běžná tržba a do evidence patří stejně jako každá jiná."),
        ["EETCZ\\STAV"] = new("2", "Ostrý provoz – tržby se evidují",
            "Nastavuje průvodce; měnit se nedá. Plugin začne evidovat až 1. 1. 2027, do té doby neodešle nic."),
    };

    /// <summary>Datum, od kterého plugin evidovat začne.</summary>
    public static readonly DateOnly DatumZahajeni = new(2027, 1, 1);

    /// <summary>
    /// The key must equal a group Nadpis in SkupinyDefinice exactly, because SkupinyOstatnich looks
    /// confirmations up by heading with the default comparer.
    /// </summary>
    static readonly Dictionary<string, Potvrzeni> PotvrzeniSkupin = new()
    {
        ["Evidence za jiného poplatníka"] = new(
            "Evidujeme tržby za jiného poplatníka na základě pověření",
            "Tohle je výjimka, ne běžný provoz. Týká se vás jen tehdy, když máte písemné pověření evidovat tržby někoho jiného — třeba jako provozovatel cizí restaurace. Pokud nevíte, že se vás to týká, nechte nezaškrtnuté a pokračujte dál.",
            "POVERENIVICEPOPL"),
    };

    /// <summary>
    /// These texts take the place of the JSON popis for the listed full keys.
    /// </summary>
    static readonly Dictionary<string, string> Vysvetleni = new()
    {
        ["EETCZ\\URL"] = "Adresa, na kterou bude Lanrivan tržby odesílat. Průvodce ji předvybere podle načteného certifikátu — zkušební certifikát z playgroundu patří k playgroundu, ostrý k ostrému prostředí. Zamíchat je nejde: na cizí certifikát server odpoví jen „neplatný podpis“ a tržba neodejde. Měňte jen tehdy, když víte, že máte mezi Septimem a finanční správou vlastní server.",
        ["EETCZ\\NEEVIDTRASYPENEZ"] = "Trasy, kterými přijaté peníze se do evidence tržeb neposílají vůbec — typicky převody, které nejsou tržbou. Co tu necháte nevybrané, se odesílá.",
        ["EETCZ\\TRASYPENEZNASLCERPANI"] = "Trasy, kterými zákazník platí něčím, co u vás zaplatil už dřív — voucherem, dárkovým poukazem, předplacenou poukázkou nebo kreditem. Peníze přišly už při prodeji poukazu, takže se taková platba hlásí jako následné čerpání, ne jako nová tržba. Vyberte trasy, kterými se u vás takové platby účtují; když si nejste jistí které, zeptejte se účetní. Trasa uvedená zároveň mezi neevidovanými se neodešle vůbec — to má přednost.",
        ["EETCZ\\IDENTCISELRADAFISKALUCTY"] = "Číselná řada, ze které se berou čísla účtů, které jdou do evidence tržeb. Musí být jiná než řada pro nefiskalizované účty.",
        ["EETCZ\\IDENTCISELRADANEFISKALUCTY"] = "Číselná řada pro účty, které do evidence tržeb nejdou — například převodky nebo účty uzavřené mimo evidovaný režim.",
        ["EETCZ\\POVERENIVICEPOPL"] = "Zapíná se jen tam, kde tržbu eviduje někdo jiný než ten, komu patří, a kde je na to písemné pověření. Běžný provoz tohle nemá.",
        ["EETCZ\\EICPOVERUJICIHO"] = "Identifikace poplatníka, za kterého se eviduje. Vyplňuje se jen u pověření; jinak zůstává prázdné.",
    };

    /// <summary>Skupiny ostatních parametrů: nadpis, vysvětlivka a druhé klíče parametrů.</summary>
    static readonly (string Nadpis, string Popis, string[] Klice)[] SkupinyDefinice =
    [
        ("Co se eviduje",
            "Platby ze zákaznického konta a trasy peněz: co se neodesílá vůbec a co se hlásí jako následné čerpání.",
            new[] { "PLATBAKONTO", "SKUPZAKPLATBAKONTO", "NEEVIDTRASYPENEZ", "TRASYPENEZNASLCERPANI" }),
        ("Číslování a fiskalizace účtů",
            "Z které číselné řady se berou pořadová čísla účtů. Číslo se přidělí až při uzavření účtu, podle toho, jestli se účet fiskalizuje.",
            new[] { "IDENTCISELRADAFISKALUCTY", "IDENTCISELRADANEFISKALUCTY", "UCTYVEN" }),
        ("Evidence za jiného poplatníka",
            "Výjimečný případ: tržbu eviduje někdo jiný než ten, komu patří. Běžný provoz tohle nenastavuje.",
            new[] { "POVERENIVICEPOPL", "EICPOVERUJICIHO" }),
        ("Odesílání na pozadí",
            "Jak často se zkouší odeslat, co zůstalo neodeslané, a kdy na to upozornit.",
            new[] { "INTERVALODESILANIDATNAPOZADI", "LIMITUPOZORNENINEODESLANADATA" }),
    ];

    /// <summary>
    /// Root of the JSON document; Sestavit reads only Polozky from it.
    /// </summary>
    internal sealed record Soubor(
        [property: JsonPropertyName("zdroj")] string? Zdroj,
        [property: JsonPropertyName("revize")] string? Revize,
        [property: JsonPropertyName("sekce")] string? Sekce,
        [property: JsonPropertyName("polozky")] List<Polozka>? Polozky);

    [JsonSerializable(typeof(Soubor))]
    internal sealed partial class KatalogJson : JsonSerializerContext;

    /// <summary>
    /// When spousteci or vlastniHodnota is absent from the JSON, the value is false. Sestavit still
    /// checks Klic for blank values, because it can be empty or whitespace.
    /// </summary>
    internal sealed record Polozka(
        [property: JsonPropertyName("klic")] string Klic,
        [property: JsonPropertyName("klic2")] string? Klic2,
        [property: JsonPropertyName("nazev")] string? Nazev,
        [property: JsonPropertyName("typ")] string? Typ,
        [property: JsonPropertyName("spousteci")] bool Spousteci,
        [property: JsonPropertyName("popis")] string? Popis,
        [property: JsonPropertyName("vycet")] List<Vycet>? Vycet,
        [property: JsonPropertyName("moznosti")] List<MoznostJson>? Moznosti,
        [property: JsonPropertyName("vlastniHodnota")] bool VlastniHodnota,
        [property: JsonPropertyName("vzor")] string? Vzor,
        [property: JsonPropertyName("napovedaKTvaru")] string? NapovedaKTvaru);

    /// <summary>
    /// Sestavit turns a null hodnota or popis into "".
    /// </summary>
    internal sealed record MoznostJson(
        [property: JsonPropertyName("hodnota")] string? Hodnota,
        [property: JsonPropertyName("popis")] string? Popis);

    /// <summary>
    /// Hodnota is an int, so a non-numeric value makes deserialization fail, and Precist reports it
    /// as a damaged catalogue.
    /// </summary>
    internal sealed record Vycet(
        [property: JsonPropertyName("hodnota")] int Hodnota,
        [property: JsonPropertyName("popis")] string? Popis);
}
