using System.Security.Claims;
using dRBACs.Client.Iam.EmployeeDirectory;

namespace dRBACs.Client.Iam;

public sealed class IamClaimsAugmentationContext
{
    public IamClaimsAugmentationContext(
        ClaimsIdentity identity,
        string fiscalCode,
        EmployeeDto? employee = null)
    {
        Identity = identity;
        FiscalCode = fiscalCode;
        Employee = employee;
    }

    public ClaimsIdentity Identity { get; }

    public string FiscalCode { get; }

    public EmployeeDto? Employee { get; }

    public string? Username => Employee?.Username;
}
