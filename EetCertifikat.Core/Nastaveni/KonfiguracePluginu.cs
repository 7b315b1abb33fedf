using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace EetCertifikat.Core.Nastaveni;

/// <summary>
/// Konfigurace pluginu (plugin.json), kterou průvodce upravuje.
///
/// Dokument se nikdy nepíše od nuly – načte se ten stávající, upraví se v něm jen navržené
/// údaje a uloží se, takže všechno ostatní zůstane nedotčené.
/// </summary>
public sealed class KonfiguracePluginu
{
    private readonly JsonObject _puvodni;
    private readonly JsonObject _nova;

    /// <summary>
    /// The original object is kept as the baseline and only the deep clone receives edits.
    /// </summary>
    private KonfiguracePluginu(JsonObject puvodni)
    {
        _puvodni = puvodni;
        // Hluboká kopie – puvodni se nemění, takže se podle něj poznává, jestli je co k zápisu.
        _nova = puvodni.DeepClone().AsObject();
    }

    /// <summary>Co nás zajímá; ostatní se nesahá.</summary>
    private static readonly HashSet<string> Nase = new()
    {
        "includeTips", "sendingSide", "unsentLoopInterval", "activeFrom",
    };

    /// <summary>
    /// true, když stávající konfigurace nešla přečíst.
    /// </summary>
    public bool Necitelna { get; private init; }

    /// <summary>
    /// Klíče v souboru mimo naše.
    /// </summary>
    public IReadOnlyList<string> CiziKlice
    {
        get
        {
            // Reads the original, so keys added through the setters never appear here; names come
            // back sorted ordinally by the default comparer.
            return [.. _puvodni
                .Select(p => p.Key)
                .Where(k => !Nase.Contains(k))
                .Order()];
        }
    }

    /// <summary>
    /// Naše položky ze znění plugin.json (kopie uzlů). Prázdný nebo rozbitý JSON vrací prázdný slovník.
    /// </summary>
    public static IReadOnlyDictionary<string, JsonNode?> PolozkyPruvodce(string json)
    {
        var vysledek = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json))
            return vysledek;

        JsonObject? korenovy;
        try
        {
            // A valid JSON document whose root is an array or a scalar also yields an empty
            // result, the same as broken input.
            korenovy = JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return vysledek;
        }
        if (korenovy is null)
            return vysledek;

        foreach (var klic in Nase)
        {
            if (korenovy.TryGetPropertyValue(klic, out var uzel))
                vysledek[klic] = uzel?.DeepClone();
        }
        return vysledek;
    }

    /// <summary>
    /// Načte konfiguraci ze znění plugin.json. Rozbitý JSON vrací prázdný dokument, nikoli výjimku.
    /// </summary>
    public static KonfiguracePluginu Precist(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new KonfiguracePluginu(new JsonObject());

        try
        {
            // A root that is not an object is treated like unreadable input, so Necitelna is set
            // and the document starts empty.
            return JsonNode.Parse(json) is JsonObject objekt
                ? new KonfiguracePluginu(objekt)
                : new KonfiguracePluginu(new JsonObject()) { Necitelna = true };
        }
        catch (JsonException)
        {
            // An empty or whitespace-only string is not flagged as unreadable; only text that
            // fails to parse is.
            return new KonfiguracePluginu(new JsonObject()) { Necitelna = true };
        }
    }

    /// <summary>„Zahrnout spropitné“ = <c>includeTips</c>.</summary>
    public bool Spropitne => Pravda(_puvodni["includeTips"]) == true;

    /// <summary>Strana odesílání ("sendingSide").</summary>
    public StranaOdesilani Strana => _puvodni["sendingSide"]?.GetValue<string>() switch
    {
        "consolidated" => StranaOdesilani.Sdruzena,
        "origin" => StranaOdesilani.Puvodni,
        _ => StranaOdesilani.Nenastaveno,
    };

    /// <summary>
    /// Krok proběhu nezaevidovaných účtenek jako text, byť je v plugin.json "unsentLoopInterval"
    /// celé číslo – ponechá průvodci to, jak to v souboru je.
    /// </summary>
    public string? Interval => _puvodni["unsentLoopInterval"]?.ToString();

    /// <summary>"activeFrom" – datum a čas, od kterého patří účtenky pod tuhle konfiguraci.</summary>
    public string? Odkdy => _puvodni["activeFrom"]?.GetValue<string>();

    /// <summary>"clientApp" – popis klientské aplikace.</summary>
    public string? KlientskaAplikace => _puvodni["clientApp"]?.GetValue<string>();

    /// <summary>
    /// Setters write only to the clone, while every getter keeps reading the original values.
    /// </summary>
    public void NastavitSpropitne(bool zahrnout) => _nova["includeTips"] = zahrnout;

    /// <summary>Posílá se konsolidovaná účtenka.</summary>
    public void NastavitKonsolidovanou() => _nova["sendingSide"] = "consolidated";

    /// <summary>Prázdná hodnota údaj odstraní. Vrací false u neplatné.</summary>
    public bool NastavitInterval(string? hodnota)
    {
        if (string.IsNullOrWhiteSpace(hodnota))
        {
            _nova.Remove("unsentLoopInterval");
            return true;
        }
        // Negative numbers and values outside the int range are rejected, and the existing value
        // is left as it was; " 30 " is stored as the integer 30.
        if (!int.TryParse(hodnota.Trim(), out var cislo) || cislo < 0)
            return false;
        _nova["unsentLoopInterval"] = cislo;
        return true;
    }

    /// <summary>
    /// Datum a čas začátku platnosti. U neplatné hodnoty vrací false a nechá <c>activeFrom</c> být –
    /// jinak by se do souboru mohlo dostat cokoli, co průvodce načetl.
    /// </summary>
    public bool NastavitOdkdy(string? hodnota)
    {
        if (string.IsNullOrWhiteSpace(hodnota))
        {
            _nova.Remove("activeFrom");
            return true;
        }
        var cista = hodnota.Trim();
        // The pattern permits only a date, or a date with hours and minutes, optionally with
        // seconds; the parse check then rejects impossible dates such as 2024-02-30.
        if (!Regex.IsMatch(cista, @"^\d{4}-\d{2}-\d{2}([T ]\d{2}:\d{2}(:\d{2})?)?$"))
            return false;
        if (!DateTime.TryParse(cista, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out _))
            return false;
        // The trimmed text is stored as given, not a normalized DateTime, so "2024-01-05 08:00"
        // keeps its space.
        _nova["activeFrom"] = cista;
        return true;
    }

    /// <summary>
    /// Znění k zápisu, nebo null, když se nic nezměnilo.
    /// </summary>
    public string? Sestavit()
    {
        var puvodni = _puvodni.ToJsonString();
        var nova = _nova.ToJsonString();
        // Equality is judged on serialized text, so a remove followed by re-adding the same key
        // can change property order and count as a change.
        return puvodni == nova ? null : nova;
    }

    /// <summary>null zůstane null – „nevyplněno v plugin.json“.</summary>
    private static bool? Pravda(JsonNode? uzel)
    {
        if (uzel is null) return null;
        // A non-boolean such as the string "true" gives null, and Spropitne then reports false.
        try { return uzel.GetValue<bool>(); }
        catch (InvalidOperationException) { return null; }
    }
}
