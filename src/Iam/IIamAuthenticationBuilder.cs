using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;

namespace dRBACs.Client.Iam;

/// <summary>
/// Restituito da <c>AddIamAuthentication</c>: dà accesso ai servizi e all'autenticazione
/// registrati e permette di aggiungere augmenter applicativi.
/// </summary>
public interface IIamAuthenticationBuilder
{
    IServiceCollection Services { get; }

    AuthenticationBuilder Authentication { get; }

    /// <summary>Registra un <see cref="IIamClaimsAugmenter"/> invocato a ogni login.</summary>
    IIamAuthenticationBuilder WithClaimsAugmenter<TAugmenter>() where TAugmenter : class, IIamClaimsAugmenter;
}
