using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace dRBACs.Client.Iam;

/// <summary>
/// Espone il corpo grezzo dello userinfo del provider IAM (senza claims mapping del client applicativo).
///
/// Gli attributi SPID contenuti in user_data si possono leggere tramite <see cref="SpidUserData"/>.
/// </summary>
public class IamUserInfoClient : IIamUserInfoClient
{
    private readonly HttpClient _http;
    private readonly IamAuthenticationOptions _options;
    private readonly ILogger<IamUserInfoClient> _logger;

    public IamUserInfoClient(HttpClient http, IOptions<IamAuthenticationOptions> options, ILogger<IamUserInfoClient> logger)
    {
        _http = http;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<string?> GetRawUserInfoAsync(string accessToken, CancellationToken ct = default)
    {
        var uri = IamOpenIdConnectSetup.UserInfoEndpoint(_options.Authority);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Lo userinfo IAM ha risposto {StatusCode}.", (int)response.StatusCode);
                return null;
            }

            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Chiamata allo userinfo IAM non riuscita.");
            return null;
        }
    }
}
