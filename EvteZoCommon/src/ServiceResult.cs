/*
 * Carries the outcome of a service call: a success flag, a list of error messages and, in the
 * generic form, a returned value.
 */
namespace EvteZo.Common;

public class ServiceResult
{
    public bool Succeeded { get; set; }

    public IList<string> Errors { get; set; } = new List<string>();

    public static ServiceResult Success()
    {
        return new ServiceResult { Succeeded = true };
    }

    public static ServiceResult Fail(params string[] errors)
    {
        // Errors takes the params array itself. Fail() with no arguments yields a failed result
        // with an empty error list.
        return new ServiceResult { Succeeded = false, Errors = errors };
    }
}

public class ServiceResult<T> : ServiceResult
{
    public T? Value { get; set; }

    public static ServiceResult<T> Success(T value)
    {
        return new ServiceResult<T> { Succeeded = true, Value = value };
    }

    /// <summary>
    /// The "new" modifier hides the base Fail, so that callers of ServiceResult&lt;T&gt; receive
    /// the typed result with Value left at its default.
    /// </summary>
    public static new ServiceResult<T> Fail(params string[] errors)
    {
        return new ServiceResult<T> { Succeeded = false, Errors = errors };
    }
}
