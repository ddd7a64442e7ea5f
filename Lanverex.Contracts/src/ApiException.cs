namespace Lanverex.Contracts;

/// <summary>
/// A server response that was not usable, carrying its status code and error code.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(int statusCode, string? code, string message) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public int StatusCode { get; }
    /// <summary>
    /// Null when the response carried no error code; rely on StatusCode then.
    /// </summary>
    public string? Code { get; }
}
