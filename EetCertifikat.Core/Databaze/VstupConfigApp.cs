using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using EetCertifikat.Core.Nastaveni;

namespace EetCertifikat.Core.Databaze;

/// <summary>
/// Co se kopíruje do Septimu přes dlab P_SPZ_EET_PARAM(VSTUPCONFIGAPP).
///
/// Tahle funkce v instalátoru Septimu není jen editace parametrů. Je to jediná cesta,
/// kterou se z vnějšku dostane do parametru nová číselná řada, do konfigurace pluginu
/// a do jeho zapnutí. Proto je tu většina součásti.
///
/// Všechno, co se dá prohlásit za nemožné, se prohlašuje. Funkce by to stejně odmítla,
/// ale tím by se chyba projevila až tady, uprostřed uložení certifikátu, o kterém bych
/// v té době už nic v databázi neměl.
/// </summary>
public sealed class VstupConfigApp
{
    /// <summary>
    /// Jediné klíče konfigurace, které smí plugin dostat.
    /// </summary>
    public static readonly string[] PovolenaKonfigurace = ["includeTips", "sendingSide", "unsentLoopInterval", "activeFrom"];

    private readonly List<JsonObject> _parametry = [];
    private readonly List<JsonObject> _rady = [];
    /// <summary>
    /// Case-insensitive, like the prefix check in Hlidat, so a key that differs only in letter case
    /// still counts as taken by a number sequence.
    /// </summary>
    private readonly HashSet<string> _obsazeneRadou = new(StringComparer.OrdinalIgnoreCase);
    private JsonObject? _plugin;

    /// <summary>
    /// Do parametru zapíše hodnotu. Text do chyby dávám bez hodnoty.
    /// </summary>
    public VstupConfigApp Parametr(string plnyKlic, string hodnota, int? masterid = null)
    {
        // A null value is skipped silently: no row is added and Hlidat does not run, so a bad key
        // with a null value raises no error.
        if (hodnota is null) return this;
        Hlidat(plnyKlic);
        var radek = new JsonObject { ["paramdefitem"] = plnyKlic, ["value"] = hodnota };
        if (masterid is not null) radek["masterid"] = masterid;
        _parametry.Add(radek);
        return this;
    }

    /// <summary>
    /// Dá do parametru číselnou řadu, ze které Lanrivan tasí čísla formuláře.
    /// </summary>
    public VstupConfigApp CiselnaRada(string doParametru, string nazev, string? klic = null,
                                      int? masterid = null, int firstnr = CiselneRady.PrvniCislo,
                                      int maxnr = CiselneRady.PosledniCislo, int digits = CiselneRady.PocetMist,
                                      string? popis = null)
    {
        Hlidat(doParametru);
        // Together with Hlidat, this blocks both orders: a sequence after a value, and a value
        // after a sequence. Either would end in error 97039.
        if (!_obsazeneRadou.Add(doParametru))
            throw new InvalidOperationException($"Do parametru {doParametru} už jedna nová číselná řada zapisuje; druhá by skončila chybou 97039.");
        // The row lookup also ignores case, to match _obsazeneRadou and Hlidat.
        if (_parametry.Any(p => string.Equals(p["paramdefitem"]?.GetValue<string>(), doParametru, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Parametr {doParametru} už má vlastní hodnotu, takže do něj nemůže zapsat klíč nová číselná řada (chyba 97039).");

        var radek = new JsonObject { ["paramdefitem"] = doParametru, ["name"] = nazev,
                                     ["firstnr"] = firstnr, ["maxnr"] = maxnr, ["digits"] = digits };
        if (klic is not null) radek["key"] = klic;
        if (popis is not null) radek["description"] = popis;
        if (masterid is not null) radek["masterid"] = masterid;
        _rady.Add(radek);
        return this;
    }

    /// <summary>
    /// Plugin a jeho zapnutí se pošlou podle potřeby. Zapnutí se v JSON posílá jen tehdy,
    /// když se má nastavit. Klíče konfigurace mimo povolené by skončily chybou 97034.
    /// </summary>
    public VstupConfigApp Plugin(IReadOnlyDictionary<string, JsonNode?>? konfigurace, bool? zapnout)
    {
        var plugin = new JsonObject();
        if (konfigurace is not null)
        {
            // Key names are compared ordinally and case-sensitively, so "IncludeTips" is rejected
            // even though "includeTips" is allowed.
            var nove = konfigurace.Where(k => !PovolenaKonfigurace.Contains(k.Key, StringComparer.Ordinal)).Select(k => k.Key).ToList();
            if (nove.Count > 0)
                throw new InvalidOperationException($"Plugin smí měnit jen {string.Join(", ", PovolenaKonfigurace)}; tohle by skončilo chybou 97034: {string.Join(", ", nove)}");
            var konf = new JsonObject();
            // Each node is cloned because a JsonNode can have only one parent. The caller's nodes
            // stay free and unchanged.
            foreach (var (k, v) in konfigurace) konf[k] = v?.DeepClone();
            plugin["config"] = konf;
        }
        // Both false and null leave "activated" out, so this builder can switch the plugin on but
        // never off.
        if (zapnout == true) plugin["activated"] = true;
        // An object with no config and no activation becomes null, so Prazdny can report true.
        _plugin = plugin.Count > 0 ? plugin : null;
        return this;
    }

    /// <summary>Nic ke změně, dotaz do Septimu nejde poslat.</summary>
    public bool Prazdny => _parametry.Count == 0 && _rady.Count == 0 && _plugin is null;

    public string Json()
    {
        var koren = new JsonObject();
        // Stejné pořadí, jaké posílá instalátor.
        if (_rady.Count > 0) koren["b_sequence"] = new JsonArray([.. _rady.Select(o => o.DeepClone())]);
        if (_parametry.Count > 0) koren["p_parametryitem"] = new JsonArray([.. _parametry.Select(o => o.DeepClone())]);
        if (_plugin is not null) koren["b_pluginactive"] = _plugin.DeepClone();
        return koren.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>
    /// Podoba JSONu pro protokol: hodnoty privátního klíče a certifikátu nahrazuje jejich délkou.
    /// </summary>
    public string JsonProProtokol()
    {
        // Masking works on a freshly parsed copy, so the stored rows and later Json() output keep
        // the real values.
        var uzel = JsonNode.Parse(Json())!.AsObject();
        if (uzel["p_parametryitem"] is JsonArray radky)
        {
            foreach (var radek in radky.OfType<JsonObject>())
            {
                var klic = radek["paramdefitem"]?.GetValue<string>() ?? "";
                // Matching is by suffix, so any key ending in PRIVATNIKLIC or CERTIFIKAT is
                // masked, whatever its section prefix.
                if (klic.EndsWith("PRIVATNIKLIC", StringComparison.OrdinalIgnoreCase)
                    || (klic.EndsWith("CERTIFIKAT", StringComparison.OrdinalIgnoreCase)))
                {
                    var hodnota = radek["value"]?.GetValue<string>();
                    // A 1200-character value is logged as "<1200 znaků>". Null and empty values
                    // are kept as they are.
                    radek["value"] = !string.IsNullOrEmpty(hodnota) ? $"<{hodnota.Length} znaků>" : hodnota;
                }
            }
        }
        // Relaxed escaping keeps Czech letters readable in the log. Json() uses the default
        // encoder, which escapes non-ASCII characters.
        return uzel.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>
    /// Runs before every write, so an invalid key throws before any row is stored.
    /// </summary>
    private void Hlidat(string plnyKlic)
    {
        if (_obsazeneRadou.Contains(plnyKlic))
            throw new InvalidOperationException($"Do parametru {plnyKlic} zapisuje klíč nová číselná řada, takže nesmí dostat vlastní hodnotu (chyba 97039).");
        if (!plnyKlic.StartsWith("EETCZ\\", StringComparison.OrdinalIgnoreCase)
            && !plnyKlic.StartsWith("EETCZPOKL\\", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Parametr {plnyKlic} není ze sekce EETCZ ani EETCZPOKL a funkce by ho odmítla chybou 97033.");
    }
}
