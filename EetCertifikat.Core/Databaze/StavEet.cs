/*
 * Holds nullable EET plugin and certificate settings and derives Czech display text for the mode
 * and certificate.
 */
namespace EetCertifikat.Core.Databaze;

public sealed record StavEet(
    bool? PluginAktivni,
    string? KonfiguracePluginu,
    string? Certifikat,
    string? Eic,
    string? IdJednotky,
    int? Rezim)
{
    public bool MaCertifikat => Certifikat is not null;

    /// <summary>
    /// Any value besides 0, 1, 2 or null falls to the last arm, so 5 gives "neznámá hodnota 5".
    /// </summary>
    public string PopisRezimu => Rezim switch
    {
        0 => "neaktivní",
        1 => "ověřovací režim",
        2 => "ostrý provoz",
        null => "nenastaveno",
        _ => $"neznámá hodnota {Rezim}"
    };

    /// <summary>
    /// The unit suffix is added only when a certificate exists, so a null Eic with IdJednotky "7"
    /// gives "neznámého poplatníka, jednotka 7".
    /// </summary>
    public string PopisCertifikatu => Certifikat is null
        ? "žádný"
        : (Eic is not null ? $"pro {Eic}" : "neznámého poplatníka")
          + (IdJednotky is not null ? $", jednotka {IdJednotky}" : "");
}
