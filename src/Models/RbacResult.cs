namespace dRBACs.Client.Models;

/// <summary>
/// Risultato di una chiamata all'API di Dependable Rbacs: in caso di errore porta il
/// messaggio e, se noto, il codice di stato HTTP.
/// </summary>
/// <typeparam name="T">Il tipo del valore restituito in caso di successo.</typeparam>
public sealed class RbacResult<T>
{
    /// <summary>
    /// The constructor is private, so IsSuccess is true exactly when the instance was built by
    /// Success.
    /// </summary>
    private RbacResult(bool isSuccess, T? value, string? error, int? statusCode)
    {
        IsSuccess = isSuccess;
        Value = value;
        Error = error;
        StatusCode = statusCode;
    }

    public bool IsSuccess { get; }
    public T? Value { get; }
    public string? Error { get; }
    public int? StatusCode { get; }

    /// <summary>
    /// Carries no error or status code. Value can still be null if T allows it.
    /// </summary>
    public static RbacResult<T> Success(T value) => new(true, value, null, null);

    public static RbacResult<T> Failure(string error, int? statusCode = null) =>
        new(false, default, error, statusCode);
}
