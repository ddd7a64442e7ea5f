namespace Lanverex.Application.Abstractions;

public interface ITransactionRunner
{
    /// <summary>
    /// UniqueViolation returns null by default, so conflict-driven retries never trigger unless an
    /// implementation overrides it.
    /// </summary>
    Task<T> RunAsync<T>(Func<Task<T>> work, CancellationToken ct = default);

    /// <summary>The constraint name if the exception is a racing persist's unique-index violation —
    /// the caller retries with re-read state, like IsSerializationFailure. Null otherwise.</summary>
    string? UniqueViolation(Exception exception) => null;
}
