using System.Text.Json;

namespace EetCertifikat.Core.Databaze;

/// <summary>
/// Databázová funkce na serveru nevrátila to, co program čeká.
/// </summary>
public sealed class ConfigAppNeshoda : Exception
{
    public ConfigAppNeshoda(string zprava) : base(zprava) { }

    /// <summary>Výjimka pro chybějící vlastnost ve výsledku databázové funkce; ve zprávě vypíše vlastnosti, které funkce vrátila.</summary>
    public static ConfigAppNeshoda ChybiVlastnost(string funkce, string jmeno, JsonElement objekt)
    {
        // For a non-object result the message names its kind, e.g. Array or Null, instead of
        // listing properties.
        var z = objekt.ValueKind == JsonValueKind.Object
            ? string.Join(", ", objekt.EnumerateObject().Select(v => v.Name))
            : objekt.ValueKind.ToString();
        return new ConfigAppNeshoda($"{funkce} nevrátila vlastnost „{jmeno}“. Vrátila: {z}.");
    }
}

/// <summary>Jeden řádek seznamu databází.</summary>
/// <param name="Dbflid">Identifikace záznamu na serveru, může chybět.</param>
/// <param name="Key">Kód přístupu, může chybět.</param>
/// <param name="Name">Jméno pro zobrazení.</param>
/// <param name="DbName">Jméno databáze na serveru.</param>
/// <param name="Active">Je na serveru zapnutá.</param>
/// <param name="Type">Název typu přístupu.</param>
public sealed record RadekDatabaze(int? Dbflid, string? Key, string Name, string DbName, bool Active, string Type);
