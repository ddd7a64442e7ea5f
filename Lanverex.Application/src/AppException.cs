namespace Lanverex.Application;

/// <summary>
/// A refusal the services raise on purpose: its kind says how the host answers it, its code is
/// the stable key the client reads and the message is the text shown to the user.
/// </summary>
public sealed class AppException : Exception
{
    public AppException(AppErrorKind kind, string code, string message) : base(message)
    {
        Kind = kind;
        Code = code;
    }

    public AppErrorKind Kind { get; }
    public string Code { get; }

    public static AppException Validation(string code, string message) => new(AppErrorKind.Validation, code, message);
    public static AppException Unauthorized(string code, string message) => new(AppErrorKind.Unauthorized, code, message);
    public static AppException Forbidden(string code, string message) => new(AppErrorKind.Forbidden, code, message);
    public static AppException NotFound(string code, string message) => new(AppErrorKind.NotFound, code, message);
    public static AppException Conflict(string code, string message) => new(AppErrorKind.Conflict, code, message);
}
