/*
 * Reports a service outcome as a success flag plus error messages. The generic subclass adds a
 * return value, and the static factories set the flag and errors together.
 */
namespace EvteZo.Common;

/// <summary>
/// Einheitliches Ergebnis einer Service-Operation: Erfolg oder fachliche Fehlermeldungen.
/// </summary>
public class ServiceResult
{
    public bool Succeeded { get; set; }
    public IList<string> Errors { get; set; } = new List<string>();

    public static ServiceResult Success() => new() { Succeeded = true };
    public static ServiceResult Fail(params string[] errors) => new() { Succeeded = false, Errors = errors };
}

public class ServiceResult<T> : ServiceResult
{
    /// <summary>Rückgabewert der Operation.</summary>
    public T? Value { get; set; }

    public static ServiceResult<T> Success(T value) => new() { Succeeded = true, Value = value };
    /// <summary>
    /// Hides the base Fail so callers get a typed result; Value stays default. Calling it with no
    /// arguments yields a failure with an empty error list.
    /// </summary>
    public static ServiceResult<T> Fail(params string[] errors) => new() { Succeeded = false, Errors = errors };
}
