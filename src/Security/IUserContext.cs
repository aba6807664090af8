namespace dRBACs.Client.Security;

/// <summary>
/// L'utente della richiesta corrente: identificativo, nome, codice fiscale, email, tipo e
/// appartenenza ai ruoli Vigilante e Administrator.
/// </summary>
public interface IUserContext
{
    string? UserId { get; }

    string? Nome { get; }

    string? CodiceFiscale { get; }

    string? Email { get; }

    string? TipoUtente { get; }

    /// <summary>Vero se l'utente ha il ruolo Vigilante.</summary>
    bool IsKeeper { get; }

    /// <summary>Vero se l'utente ha il ruolo Administrator.</summary>
    bool IsAdmin { get; }
}
