/*
 * Renews a point-of-sale certificate with the EET certification authority over HTTP by getting a
 * follow-up certificate. ObnovitAsync runs the public steps in order: ZadatAsync files the request
 * and returns its reqId, PockatNaVydaniAsync polls the status, PrevzitAsync downloads the PKCS#12
 * and its password, and PotvrditAsync acknowledges receipt. Every call goes through PoslatAsync,
 * which authenticates with a bearer token built from the current certificate, and then
 * OveritAsync, which turns non-success answers into CertifikatException. All of these share one
 * HttpClient. Inside ObnovitAsync, connection errors, HTTP status errors and timeouts become a
 * VysledekObnovy with a message and advice rather than an exception.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using EetCertifikat.Core.Certifikat;

namespace EetCertifikat.Core.Obnova;

/// <summary>
/// Nativní klient API nové Certifikační autority EET.
///
/// Popsán je plný životní cyklus následného certifikátu:
///     request/renew          → reqId      (žádost o následný)
///     request/{reqId}/status → InProcess | Issued | ...
///     request/{reqId}/claim-download → PKCS#12 + heslo
///     request/{reqId}/ack-download   → potvrzení převzetí
///     request/not-finished   → nedokončené žádosti
/// </summary>
public sealed partial class ObnovaCaEet : IDisposable
{
    /// <summary>
    /// DNŮ do konce platnosti se spustí obnova.
    /// </summary>
    public const int ObnovitDnuPredKoncem = 21;

    private readonly HttpClient _http;
    private readonly bool _vlastniKlient;

    public ObnovaCaEet(ProstrediCaEet prostredi, HttpClient? klient = null)
    {
        // True only when no client was passed in. Dispose checks it, so an HttpClient supplied by
        // the caller is never disposed here.
        _vlastniKlient = klient is null;
        _http = klient ?? new HttpClient();
        // ??= keeps any base address the supplied client already has. Otherwise the environment's
        // address is used, and because it ends with a slash, relative paths such as request/renew
        // are appended after it instead of replacing its last segment.
        _http.BaseAddress ??= new Uri(AdresaProstredi(prostredi));
        // The timeout is set only on a client created here; a supplied client keeps its owner's.
        if (_vlastniKlient) _http.Timeout = TimeSpan.FromSeconds(60);
    }

    /// <summary>
    /// Any environment value other than Testovaci and Zkusebni, including unlisted ones, falls to
    /// the last address.
    /// </summary>
    public static string AdresaProstredi(ProstrediCaEet p) => p switch
    {
        ProstrediCaEet.Testovaci => "https://ca.test.caeet.gov.cz/api/",
        ProstrediCaEet.Zkusebni => "https://ca.zkus.caeet.gov.cz/api/",
        _ => "https://ca.caeet.gov.cz/api/",
    };

    /// <summary>
    /// Je čas na obnovu? A pozor – když už je certifikát po
    /// platnosti, vůbec NE. O následný certifikát lze žádat jen PŘED
    /// koncem platnosti.
    /// </summary>
    public static bool JeCasNaObnovu(PokladniCertifikat cert) =>
        cert.DnuDoKoncePlatnosti <= ObnovitDnuPredKoncem && cert.PlatnyDo > DateTime.Now;

    /// <summary>
    /// Celý cyklus následného certifikátu: žádost → čekání na vydání →
    /// převzetí → potvrzení. Vrací otevřený nový certifikát a jeho heslo.
    /// </summary>
    public async Task<VysledekObnovy> ObnovitAsync(
        PokladniCertifikat stavajici,
        IProgress<string>? postup = null,
        CancellationToken ct = default)
    {
        // Checked before any network call, because an expired certificate cannot ask for a
        // follow-up, so the caller gets a failure result that points to manual issuance instead.
        if (stavajici.PlatnyDo <= DateTime.Now)
        {
            return new VysledekObnovy(false, null, null,
                "Stávající certifikát už není platný.",
                "Automatická obnova už není možná, je potřeba vydat nový certifikát na portálu.");
        }

        try
        {
            postup?.Report("Podávám žádost o následný certifikát");
            var reqId = await ZadatAsync(stavajici, ct);

            postup?.Report("Čekám na vydání certifikátu");
            var stav = await PockatNaVydaniAsync(stavajici, reqId, postup, ct);
            if (stav == StavZadosti.Zamitnut)
            {
                return new VysledekObnovy(false, null, null,
                    "Certifikační autorita žádost zamítla.",
                    "Vydejte prosím nový certifikát ručně na portálu MOJE daně.");
            }
            // Only Vydan and Dokoncen lead to download. So Predavan (DELIVERING), Neznamy and a
            // Probiha still left when the 24-hour polling window ends all stop here.
            if (stav is not (StavZadosti.Vydan or StavZadosti.Dokoncen))
            {
                return new VysledekObnovy(false, null, null,
                    $"Žádost skončila ve stavu, se kterým neumíme pracovat ({stav}).",
                    "Zkuste to prosím později nebo zavolejte podporu.");
            }

            postup?.Report("Přebírám vydaný certifikát");
            var (pkcs12, heslo) = await PrevzitAsync(stavajici, reqId, ct);
            var novy = PokladniCertifikat.Otevrit(pkcs12, heslo);

            postup?.Report("Potvrzuji převzetí");
            // Receipt is acknowledged only after the PKCS#12 has been opened with its password, so
            // a download that cannot be opened is never confirmed. A failed acknowledgment still
            // hands over the new certificate, which is already issued and downloaded.
            try
            {
                await PotvrditAsync(stavajici, reqId, ct);
            }
            catch (Exception ex) when (ex is CertifikatException or HttpRequestException or TaskCanceledException)
            {
                return new VysledekObnovy(true, novy, heslo,
                    "Nový certifikát je převzatý, ale převzetí se nepodařilo potvrdit certifikační autoritě.",
                    "Nový certifikát si prosím uložte; žádost zůstane mezi nedokončenými. (" + ex.Message + ")");
            }

            return new VysledekObnovy(true, novy, heslo, null, null);
        }
        catch (CertifikatException cex)
        {
            // Non-success HTTP answers arrive here from OveritAsync. The exception's Message and
            // CoSTim are passed on as the result's text and advice.
            return new VysledekObnovy(false, null, null, cex.Message, cex.CoSTim);
        }
        catch (HttpRequestException ex)
        {
            return new VysledekObnovy(false, null, null,
                "Spojení s certifikační autoritou se nepodařilo navázat.",
                $"Zkontrolujte připojení k internetu. ({ex.Message})");
        }
        // A cancellation by the caller is passed on; only a timeout becomes a result.
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new VysledekObnovy(false, null, null,
                "Certifikační autorita neodpověděla včas.",
                "Zkuste to prosím později.");
        }
    }

    /// <summary>
    /// Žádost o následný certifikát. Vrací reqId potřebné k dotazu na stav.
    /// </summary>
    public async Task<string> ZadatAsync(PokladniCertifikat cert, CancellationToken ct = default)
    {
        using var odpoved = await PoslatAsync(HttpMethod.Post, "request/renew", cert, ct);
        await OveritAsync(odpoved, ct);
        var data = await odpoved.Content.ReadFromJsonAsync(Json.OdpovedZadosti, ct);
        // A missing body or a missing reqId property throws instead of returning a null id.
        return data?.ReqId ?? throw new InvalidOperationException("Odpověď neobsahuje identifikátor žádosti.");
    }

    /// <summary>
    /// Čeká, až autorita žádost vyřídí. Pokud sama navrhne, jak dlouho se
    /// čekat (poll-after), dodrží to; jinak zkouší v rozumných intervalech.
    /// </summary>
    public async Task<StavZadosti> PockatNaVydaniAsync(
        PokladniCertifikat cert,
        string reqId,
        IProgress<string>? postup = null,
        CancellationToken ct = default)
    {
        // The deadline is measured in UTC, so polling stops after 24 hours of elapsed time and is
        // not shifted by local clock changes.
        var konec = DateTimeOffset.UtcNow.AddHours(24);

        while (DateTimeOffset.UtcNow < konec)
        {
            // Checked once per round, so cancellation is noticed even between status calls, not
            // only during the delay.
            ct.ThrowIfCancellationRequested();

            using var odpoved = await PoslatAsync(HttpMethod.Get, $"request/{reqId}/status", cert, ct);
            await OveritAsync(odpoved, ct);
            var data = await odpoved.Content.ReadFromJsonAsync(Json.OdpovedStavu, ct);
            var stav = PrelozitStav(data?.State);
            if (stav != StavZadosti.Probiha)
            {
                return stav;
            }

            // The wait comes from the body's pollAfterSeconds first, then from a Retry-After
            // header given as a delta, then defaults to 5. A Retry-After of 2.7 s casts to 2, and
            // a Retry-After given as a date has no Delta, so it falls through to 5.
            var pozadano = data?.PollAfterSeconds
                ?? (int?)odpoved.Headers.RetryAfter?.Delta?.TotalSeconds
                ?? 5;
            postup?.Report($"Certifikát se připravuje, další kontrola za {pozadano} s");
            // The wait is clamped to 1–300 s. For example, 0 waits 1 s and 600 waits 300 s. The
            // message above shows the value before clamping.
            await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(pozadano, 1, 300)), ct);
        }

        // Reached only after the deadline passes. ObnovitAsync treats Probiha as a state it cannot
        // work with.
        return StavZadosti.Probiha;
    }

    /// <summary>
    /// Převezme hotový certifikát. Vrací PKCS#12 a heslo, kterým je zamčen.
    /// </summary>
    public async Task<(byte[] Pkcs12, string Heslo)> PrevzitAsync(
        PokladniCertifikat cert, string reqId, CancellationToken ct = default)
    {
        using var odpoved = await PoslatAsync(HttpMethod.Post, $"request/{reqId}/claim-download", cert, ct);
        await OveritAsync(odpoved, ct);
        var data = await odpoved.Content.ReadFromJsonAsync(Json.OdpovedPkcs12, ct)
            ?? throw new InvalidOperationException("Odpověď neobsahuje certifikát.");

        // Both values must be present and non-empty. A certificate without its password could not
        // be opened.
        if (string.IsNullOrEmpty(data.Pkcs12) || string.IsNullOrEmpty(data.Password))
        {
            throw new InvalidOperationException("Odpověď neobsahuje certifikát nebo heslo.");
        }
        // The PKCS#12 arrives as base64 text and is decoded into the raw bytes that
        // PokladniCertifikat.Otevrit takes.
        return (Convert.FromBase64String(data.Pkcs12), data.Password);
    }

    /// <summary>Potvrzení, že jsme certifikát převzali.</summary>
    public async Task PotvrditAsync(PokladniCertifikat cert, string reqId, CancellationToken ct = default)
    {
        using var odpoved = await PoslatAsync(HttpMethod.Post, $"request/{reqId}/ack-download", cert, ct);
        await OveritAsync(odpoved, ct);
    }

    /// <summary>Žádosti, které nejsou doběhlé (např. po pádu aplikace).</summary>
    public async Task<IReadOnlyList<string>> NedokonceneAsync(PokladniCertifikat cert, CancellationToken ct = default)
    {
        using var odpoved = await PoslatAsync(HttpMethod.Get, "request/not-finished", cert, ct);
        await OveritAsync(odpoved, ct);
        var data = await odpoved.Content.ReadFromJsonAsync(Json.OdpovedSeznamu, ct);
        // A null body or a missing data array gives an empty list, so callers never get null.
        return data?.Data ?? new List<string>();
    }

    private async Task<HttpResponseMessage> PoslatAsync(
        HttpMethod metoda, string cesta, PokladniCertifikat cert, CancellationToken ct)
    {
        using var zadost = new HttpRequestMessage(metoda, cesta);
        // A new token is built from the certificate for every request, so each call carries its
        // own authentication.
        zadost.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", cert.VytvoritJwt());
        // ResponseContentRead buffers the whole body before returning, so callers can read it
        // after the request message is disposed. The caller owns the returned response and
        // disposes it with using.
        return await _http.SendAsync(zadost, HttpCompletionOption.ResponseContentRead, ct);
    }

    private static async Task OveritAsync(HttpResponseMessage odpoved, CancellationToken ct)
    {
        if (odpoved.IsSuccessStatusCode)
        {
            return;
        }

        string telo = "";
        // A failure to read the body is ignored, so the status-based CertifikatException is still
        // thrown, just without server text.
        try { telo = await odpoved.Content.ReadAsStringAsync(ct); } catch { }

        throw new CertifikatException(
            PodleKodu(odpoved.StatusCode),
            $"Odpověď serveru: {(int)odpoved.StatusCode} {odpoved.ReasonPhrase}. {Zkratit(telo)}");
    }

    /// <summary>
    /// Specific codes are matched before the range arm. For example, 503 gives the server-error
    /// message, 401 gets its own text and 400 falls to the default.
    /// </summary>
    private static string PodleKodu(HttpStatusCode kod) => kod switch
    {
        HttpStatusCode.Unauthorized =>
            "Certifikační autorita odmítla přihlášení stávajícím certifikátem.",
        HttpStatusCode.Conflict =>
            "Žádost je ve stavu, ve kterém tenhle krok nelze provést.",
        HttpStatusCode.TooManyRequests =>
            "Příliš mnoho dotazů na certifikační autoritu. Zkuste to prosím později.",
        HttpStatusCode.NotFound =>
            "Certifikační autorita žádost nenašla.",
        >= HttpStatusCode.InternalServerError =>
            "Certifikační autorita hlásí vlastní chybu. Zkuste to prosím později.",
        _ => "Certifikační autorita požadavek odmítla.",
    };

    /// <summary>
    /// Keeps error messages bounded. A 1000-character body becomes its first 300 characters plus an
    /// ellipsis, and shorter text is left unchanged.
    /// </summary>
    private static string Zkratit(string s) => s.Length > 300 ? s[..300] + "…" : s;

    /// <summary>
    /// Matching is case-insensitive through ToUpperInvariant, so "InProcess" maps to Probiha. Null
    /// or any unlisted state gives Neznamy.
    /// </summary>
    private static StavZadosti PrelozitStav(string? stav) => stav?.ToUpperInvariant() switch
    {
        "INPROCESS" => StavZadosti.Probiha,
        "ISSUED" => StavZadosti.Vydan,
        "DELIVERING" => StavZadosti.Predavan,
        "FINISHED" => StavZadosti.Dokoncen,
        "REJECTED" => StavZadosti.Zamitnut,
        _ => StavZadosti.Neznamy,
    };

    /// <summary>
    /// Releases the HttpClient only if this instance created it.
    /// </summary>
    public void Dispose()
    {
        if (_vlastniKlient)
        {
            _http.Dispose();
        }
    }

    // ---- JSON zprávy ------------------------------------------------

    private sealed record OdpovedZadosti([property: JsonPropertyName("reqId")] string? ReqId);

    /// <summary>
    /// PollAfterSeconds is nullable so PockatNaVydaniAsync can tell a missing hint from a real
    /// value and fall back to the header or the default.
    /// </summary>
    private sealed record OdpovedStavu(
        [property: JsonPropertyName("reqId")] string? ReqId,
        [property: JsonPropertyName("state")] string? State,
        [property: JsonPropertyName("pollAfterSeconds")] int? PollAfterSeconds);

    private sealed record OdpovedPkcs12(
        [property: JsonPropertyName("pkcs12")] string? Pkcs12,
        [property: JsonPropertyName("password")] string? Password);

    private sealed record OdpovedSeznamu(
        [property: JsonPropertyName("count")] int Count,
        [property: JsonPropertyName("data")] List<string>? Data);

    /// <summary>
    /// A source-generated serializer context whose options make JSON property matching
    /// case-insensitive. Each ReadFromJsonAsync call passes one of its typed members.
    /// </summary>
    private static readonly OdpovediJson Json = OdpovediJson.Default;

    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(OdpovedZadosti))]
    [JsonSerializable(typeof(OdpovedStavu))]
    [JsonSerializable(typeof(OdpovedPkcs12))]
    [JsonSerializable(typeof(OdpovedSeznamu))]
    private sealed partial class OdpovediJson : JsonSerializerContext;
}
