/*
 * Categories of application error, ranging from validation failures to rate limiting.
 */
namespace Lanverex.Application;

public enum AppErrorKind
{
    Validation,
    Unauthorized,
    Forbidden,
    NotFound,
    Conflict,
    Locked,
    // Rate-limit superado.
    TooManyRequests,
}
