namespace EetCertifikat.Core.Zpravy;

/// <summary>Jedna zpráva kroku zápisu pro uživatele.</summary>
public sealed record Zprava(string Provoz, UrovenZpravy Uroven, string Text, string? Detail = null)
{
    public string Ikona => Uroven switch
    {
        UrovenZpravy.Krok => "→",
        UrovenZpravy.Uspech => "✅",
        UrovenZpravy.Varovani => "⚠\uFE0F",
        _ => "❌",
    };

    /// <summary>Text pro uživatele, s podrobností, byla-li zadána.</summary>
    public string ProUzivatele => string.IsNullOrWhiteSpace(Detail) ? Text : $"{Text} ({Detail})";
}

/// <summary>
/// Zprávy o průběhu zápisu, se jménem provozu. Přibývají i z úloh na pozadí.
/// </summary>
public sealed class FrontaZprav
{
    private readonly object _zamek = new();
    private readonly List<Zprava> _zpravy = [];

    /// <summary>Vyvolá se u každé nové zprávy, i mimo vlákno rozhraní.</summary>
    public event Action<Zprava>? Pribyla;

    public bool ObsahujeChybu
    {
        get { lock (_zamek) return _zpravy.Any(z => z.Uroven == UrovenZpravy.Chyba); }
    }

    public void Krok(string provoz, string text, string? detail = null) => Pridat(new(provoz, UrovenZpravy.Krok, text, detail));

    public void Uspech(string provoz, string text) => Pridat(new(provoz, UrovenZpravy.Uspech, text));

    public void Varovani(string provoz, string text, string? detail = null) => Pridat(new(provoz, UrovenZpravy.Varovani, text, detail));

    public void Chyba(string provoz, string text, string? detail = null) => Pridat(new(provoz, UrovenZpravy.Chyba, text, detail));

    private void Pridat(Zprava zprava)
    {
        lock (_zamek) _zpravy.Add(zprava);
        Pribyla?.Invoke(zprava);
    }
}
