using System;
using System.Collections.Generic;
using EetCertifikat.Core.Nastaveni;

namespace EetCertifikat.App.Kroky;

/// <summary>
/// Vše, co se ukládá: parametry, konfigurace pluginu jako plochý text,
/// účinné hodnoty a nově navržené rady.
/// </summary>
/// <param name="Parametry">Zhuštěné hodnoty parametrů.</param>
/// <param name="KonfiguracePluginu">Konfigurace pluginu jako plochý text.</param>
/// <param name="Ucinne">Účinné hodnoty parametrů.</param>
/// <param name="NoveRady">Nově navržené rady; může být <c>null</c>.</param>
public sealed record NastaveniKZapisu(
    IReadOnlyDictionary<string, string> Parametry,
    string KonfiguracePluginu,
    IReadOnlyDictionary<string, string> Ucinne,
    IReadOnlyList<NavrzenaRada>? NoveRady = null);
