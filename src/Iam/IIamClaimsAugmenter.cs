namespace dRBACs.Client.Iam;

/// <summary>
/// Estensione applicativa del login: riceve l'identità appena costruita, il codice fiscale e
/// il dipendente risolto in rubrica, e può aggiungere claim propri. Un'eccezione viene
/// registrata nel log e non interrompe il login.
/// </summary>
public interface IIamClaimsAugmenter
{
    Task AugmentAsync(IamClaimsAugmentationContext context, CancellationToken ct);
}
