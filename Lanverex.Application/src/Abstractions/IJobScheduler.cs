/*
 * Contract for queuing background work by type name, with an optional payload and tenant, to run
 * once or on a cron expression.
 */
namespace Lanverex.Application.Abstractions;

public interface IJobScheduler
{
    Task<Guid> EnqueueAsync(string type, object? payload, Guid? tenantId, CancellationToken ct);
    Task<int> EnqueueLightAsync(string type, object? payload, Guid? tenantId, int limit, CancellationToken ct);
    Task<Guid> EnqueueCronAsync(string cronExpression, string type, object? payload, Guid? tenantId, CancellationToken ct);
    /// <summary>
    /// One-off jobs and cron jobs are cancelled through separate methods, each taking the Guid its
    /// own enqueue method returned.
    /// </summary>
    Task CancelAsync(Guid jobId, CancellationToken ct);
    Task CancelCronAsync(Guid cronJobId, CancellationToken ct);
}
