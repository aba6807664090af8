/*
 * Runs the remote roles transformation first. Then, only if a
 * RemotePermissionsClaimsTransformation can be resolved from the service provider, passes the
 * roles result into it, so permission claims are added on top of a principal that already carries
 * roles.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Claims;

namespace dRBACs.Client.Security;

/// <summary>
/// Composita roles + permissions: single transformer registrato
/// sull'autenticazione; applica prima i ruoli, poi le permission se la
/// relativa transformation è registrata.
/// </summary>
internal sealed class RbacClaimsTransformation : IClaimsTransformation
{
    private readonly RemoteRolesClaimsTransformation _roles;
    private readonly IServiceProvider _serviceProvider;

    public RbacClaimsTransformation(RemoteRolesClaimsTransformation roles, IServiceProvider serviceProvider)
    {
        _roles = roles;
        _serviceProvider = serviceProvider;
    }

    public async Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
    {
        var withRoles = await _roles.TransformAsync(principal).ConfigureAwait(false);

        // GetService returns null instead of throwing when the permissions transformation is not
        // registered, and the roles-only principal is returned.
        var permissionsTransformation = _serviceProvider.GetService<RemotePermissionsClaimsTransformation>();
        if (permissionsTransformation is null)
        {
            return withRoles;
        }

        return await permissionsTransformation.TransformAsync(withRoles).ConfigureAwait(false);
    }
}
