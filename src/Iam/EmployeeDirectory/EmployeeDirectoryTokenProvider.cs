using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace dRBACs.Client.Iam.EmployeeDirectory;

public class EmployeeDirectoryTokenResponse
{
    [JsonPropertyName("token")]
    public string? Token { get; set; }

    /// <summary>
    /// System.Text.Json reads this as a DateTimeOffset, so a value it can't parse raises a
    /// JsonException. RequestTokenAsync catches it, logs it and returns null.
    /// </summary>
    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>
    /// Il tipo del token, mai presunto dal nome: se assente si ripiega su Bearer.
    /// </summary>
    [JsonPropertyName("token_type")]
    public string? TokenType { get; set; }

    [JsonPropertyName("token_kind")]
    public string? TokenKind { get; set; }

    [JsonPropertyName("client_id")]
    public string? ClientId { get; set; }
}

/// <summary>
/// Token in cache con la sua scadenza: la decisione di riuso vive sui dati,
/// fuori da chiamate di rete.
/// </summary>
internal sealed class CachedDirectoryToken
{
    public CachedDirectoryToken(string value, string scheme, DateTimeOffset? expiresAt)
    {
        Value = value;
        Scheme = scheme;
        ExpiresAt = expiresAt;
    }

    public string Value { get; }

    /// <summary>Lo schema da anteporre nell'header: Bearer se il servizio non lo dice.</summary>
    public string Scheme { get; }

    /// <summary>Assente se il servizio non comunica una scadenza: si usa il token finché vive.</summary>
    public DateTimeOffset? ExpiresAt { get; }

    /// <summary>
    /// Scaduto se la scadenza è già passata o cade entro il margine da adesso:
    /// il rinnovo avviene prima della scadenza effettiva.
    /// </summary>
    public bool IsExpired(DateTimeOffset now, int marginSeconds)
        => ExpiresAt.HasValue && ExpiresAt.Value <= now.AddSeconds(marginSeconds);
}

/// <summary>
/// Fornitore del token per il servizio dell'anagrafica dipendenti. Il token si chiede
/// con una POST autenticata in HTTP Basic (credenziali già codificate oppure ricavate
/// da client id e secret); lo schema dell'header è quello dichiarato dal servizio,
/// altrimenti Bearer. Il token resta in memoria finché non scade entro il margine
/// configurato, e il rinnovo è serializzato con un SemaphoreSlim.
/// </summary>
public class EmployeeDirectoryTokenProvider : IEmployeeDirectoryTokenProvider, IDisposable
{
    public const string HttpClientName = "dRBACs.EmployeeDirectoryToken";

    /// <summary>
    /// Property names match regardless of case, in addition to the JsonPropertyName keys.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<IamAuthenticationOptions> _options;
    private readonly ILogger<EmployeeDirectoryTokenProvider> _logger;
    /// <summary>
    /// One permit, and the provider is registered as a singleton, so at most one token request runs
    /// at a time in the process.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Written only while _refreshLock is held and read through Volatile, so a reader sees either
    /// the previous token or the new one, both fully built.
    /// </summary>
    private CachedDirectoryToken? _cached;

    public EmployeeDirectoryTokenProvider(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<IamAuthenticationOptions> options,
        ILogger<EmployeeDirectoryTokenProvider> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _logger = logger;
    }

    public async Task<AuthenticationHeaderValue?> GetAuthorizationAsync(CancellationToken ct)
    {
        // CurrentValue is read on every call, so a configuration reload changes the URL and
        // credentials. A token already cached is still reused until it expires.
        var options = _options.CurrentValue.EmployeeDirectory;
        var basic = ResolveBasicCredentials(options);
        // Without a URL or credentials no header is produced at all: the method returns null
        // instead of throwing.
        if (string.IsNullOrWhiteSpace(options.AuthTokenUrl) || string.IsNullOrWhiteSpace(basic))
        {
            return null;
        }

        var cached = Volatile.Read(ref _cached);
        // Example: with a 60-second margin and ExpiresAt at 10:00:00, reuse stops at 09:59:00. A
        // token without ExpiresAt is reused indefinitely.
        if (cached is not null && !cached.IsExpired(DateTimeOffset.UtcNow, options.TokenExpiryMarginSeconds))
        {
            return ToHeader(cached);
        }

        // Una sola richiesta verso il token endpoint: chi arriva mentre ce n'è già una
        // in corso aspetta il risultato e lo riusa.
        await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again after taking the lock: another caller may have stored a fresh token
            // while this one waited.
            cached = Volatile.Read(ref _cached);
            if (cached is not null && !cached.IsExpired(DateTimeOffset.UtcNow, options.TokenExpiryMarginSeconds))
            {
                return ToHeader(cached);
            }

            // A failed request leaves _cached unchanged and stores nothing, so every later call
            // tries the endpoint again.
            var fresh = await RequestTokenAsync(options, basic, ct).ConfigureAwait(false);
            if (fresh is null)
            {
                return null;
            }

            Volatile.Write(ref _cached, fresh);
            return ToHeader(fresh);
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private async Task<CachedDirectoryToken?> RequestTokenAsync(
        EmployeeDirectoryOptions options,
        string basicCredentials,
        CancellationToken ct)
    {
        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            using var request = new HttpRequestMessage(HttpMethod.Post, options.AuthTokenUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", basicCredentials);

            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Il body della risposta non viene registrato: basta lo status.
                _logger.LogError(
                    "Il servizio di autenticazione dell'anagrafica ha risposto {StatusCode} su {Url}: " +
                    "credenziali Basic errate o client non abilitato.",
                    (int)response.StatusCode,
                    options.AuthTokenUrl);
                return null;
            }

            var token = JsonSerializer.Deserialize<EmployeeDirectoryTokenResponse>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false),
                SerializerOptions);

            if (string.IsNullOrWhiteSpace(token?.Token))
            {
                _logger.LogError(
                    "Il servizio di autenticazione dell'anagrafica ha risposto 2xx ma senza token utilizzabile.");
                return null;
            }

            if (token.ExpiresAt is null)
            {
                _logger.LogWarning(
                    "Il token dell'anagrafica non dichiara una scadenza: verra' riusato senza rinnovo.");
            }
            else
            {
                _logger.LogInformation(
                    "Token dell'anagrafica rinnovato, scade il {ExpiresAt:o}.", token.ExpiresAt.Value);
            }

            // A missing or whitespace-only token_type gives "Bearer". Both scheme and token are
            // trimmed before they go into the header.
            var scheme = string.IsNullOrWhiteSpace(token.TokenType) ? "Bearer" : token.TokenType.Trim();
            return new CachedDirectoryToken(token.Token.Trim(), scheme, token.ExpiresAt);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested by the caller propagates. A timeout from HttpClient does
            // not match this filter, so it is logged below and returns null.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Richiesta del token dell'anagrafica non riuscita su {Url}.", options.AuthTokenUrl);
            return null;
        }
    }

    private static string? ResolveBasicCredentials(EmployeeDirectoryOptions options)
    {
        // Precomputed credentials take precedence. Client id and secret are used only when
        // AuthBasicCredentials is blank.
        if (!string.IsNullOrWhiteSpace(options.AuthBasicCredentials))
        {
            return options.AuthBasicCredentials.Trim();
        }

        if (string.IsNullOrWhiteSpace(options.AuthClientId))
        {
            return null;
        }

        // Example: id "app" and secret "s" give "app:s", encoded as "YXBwOnM=". A null secret
        // yields "app:".
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $"{options.AuthClientId}:{options.AuthClientSecret}"));
    }

    private static AuthenticationHeaderValue ToHeader(CachedDirectoryToken token)
        => new(token.Scheme, token.Value);

    public void Dispose()
    {
        _refreshLock.Dispose();
    }
}
