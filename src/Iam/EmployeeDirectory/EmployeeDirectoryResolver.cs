using dRBACs.Client.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace dRBACs.Client.Iam.EmployeeDirectory;

/// <summary>
/// Risolve il dipendente corrente a partire dal codice fiscale interrogando l'anagrafica,
/// con cache dei risultati positivi e pausa dopo i fallimenti.
/// </summary>
public class EmployeeDirectoryResolver : IEmployeeDirectoryResolver
{
    private readonly IEmployeeDirectoryClient _client;
    private readonly IMemoryCache _cache;
    private readonly EmployeeDirectoryOptions _options;
    private readonly ILogger<EmployeeDirectoryResolver> _logger;

    public EmployeeDirectoryResolver(
        IEmployeeDirectoryClient client,
        IMemoryCache cache,
        IOptions<IamAuthenticationOptions> options,
        ILogger<EmployeeDirectoryResolver> logger)
    {
        _client = client;
        _cache = cache;
        _options = options.Value.EmployeeDirectory;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<EmployeeDto?> ResolveAsync(string fiscalCode, string? accessToken, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(fiscalCode)) return null;
        var key = fiscalCode.Trim().ToUpperInvariant();
        var employeeKey = $"employee_{key}";
        var backoffKey = $"employee_backoff_{key}";

        if (_cache.TryGetValue(employeeKey, out EmployeeDto? cached) && cached is not null)
            return cached;

        // Cool-down: dopo un fallimento l'anagrafica non viene interrogata fino alla scadenza della pausa.
        if (_cache.TryGetValue(backoffKey, out _))
            return null;

        var lookup = await _client.GetByFiscalCodeAsync(key, accessToken, ct).ConfigureAwait(false);
        if (!lookup.IsSuccess || lookup.Value is null)
        {
            if (_options.FailureRetrySeconds > 0)
                _cache.Set(backoffKey, true, TimeSpan.FromSeconds(_options.FailureRetrySeconds));

            _logger.LogError(
                "Lookup anagrafica non riuscito per {FiscalCode}: {Error}. L'utente prosegue senza username aziendale; nuovo tentativo fra {RetrySeconds}s.",
                key, lookup.Error, _options.FailureRetrySeconds);
            return null;
        }

        var employee = EmployeeSelection.PickCurrent(lookup.Value, key);
        if (employee is null)
        {
            _logger.LogWarning("L'anagrafica non ha restituito alcuna posizione utilizzabile per {FiscalCode} ({Count} posizioni ricevute).", key, lookup.Value.Count);
            return null;
        }
        if (_options.CacheTtlMinutes > 0)
            _cache.Set(employeeKey, employee, TimeSpan.FromMinutes(_options.CacheTtlMinutes));

        return employee;
    }
}
