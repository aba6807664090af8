using System.Net.Http.Headers;
using System.Text.Json;
using dRBACs.Client.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace dRBACs.Client.Iam.EmployeeDirectory;

public class EmployeeDirectoryClient : IEmployeeDirectoryClient
{
    private readonly HttpClient _http;
    private readonly EmployeeDirectoryOptions _options;
    private readonly ILogger<EmployeeDirectoryClient> _logger;
    private readonly IEmployeeDirectoryTokenProvider? _tokenProvider;

    public EmployeeDirectoryClient(
        HttpClient http,
        IOptions<IamAuthenticationOptions> options,
        ILogger<EmployeeDirectoryClient> logger,
        IEmployeeDirectoryTokenProvider? tokenProvider = null)
    {
        _http = http;
        _options = options.Value.EmployeeDirectory;
        _logger = logger;
        _tokenProvider = tokenProvider;
    }

    /// <inheritdoc />
    public async Task<RbacResult<IReadOnlyList<EmployeeDto>>> GetByFiscalCodeAsync(string fiscalCode, string? accessToken = null, CancellationToken ct = default)
    {
        // EscapeDataString sul codice fiscale prima della sostituzione: un'eventuale "/", "?"
        // o "&" nel valore ricevuto dall'IAM non deve alterare il path né introdurre query string.
        var encoded = Uri.EscapeDataString(fiscalCode);
        var uri = _options.LookupPath.Replace("{cf}", encoded);
        try
        {
            using var request = BuildRequest(uri, accessToken, _tokenProvider is null
                ? null
                : await _tokenProvider.GetAuthorizationAsync(ct).ConfigureAwait(false));
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var statusCode = (int)response.StatusCode;
                _logger.LogWarning("Anagrafica GET {Uri} ha risposto {StatusCode}.", uri, statusCode);
                return RbacResult<IReadOnlyList<EmployeeDto>>.Failure($"GET {uri} -> {statusCode}", statusCode);
            }

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var employees = JsonSerializer.Deserialize<List<EmployeeDto>>(body, SerializerOptions);
            if (employees is null)
            {
                _logger.LogWarning("Anagrafica GET {Uri}: risposta 2xx con corpo nullo o non deserializzabile.", uri);
                return RbacResult<IReadOnlyList<EmployeeDto>>.Failure($"GET {uri} -> corpo non deserializzabile", null);
            }
            return RbacResult<IReadOnlyList<EmployeeDto>>.Success(employees);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // cancellazione del chiamante: non me ne occupo, propago.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Anagrafica GET {Uri} non riuscita.", uri);
            return RbacResult<IReadOnlyList<EmployeeDto>>.Failure(ex.Message, null);
        }
    }

    private HttpRequestMessage BuildRequest(string uri, string? accessToken, AuthenticationHeaderValue? serviceAuthorization)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, uri);

        // L'autorizzazione di servizio ha priorità sul Bearer dell'utente.
        if (serviceAuthorization is not null)
            request.Headers.Authorization = serviceAuthorization;
        else if (!string.IsNullOrWhiteSpace(accessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        if (!string.IsNullOrWhiteSpace(_options.ApiKey) && !string.IsNullOrWhiteSpace(_options.ApiKeyHeader))
            request.Headers.TryAddWithoutValidation(_options.ApiKeyHeader, _options.ApiKey);

        return request;
    }

    private static JsonSerializerOptions BuildSerializerOptions()
        => new()
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new FlexibleStringConverter() },
        };

    private static readonly JsonSerializerOptions SerializerOptions = BuildSerializerOptions();
}
