/*
 * Checks both replay guards. IdempotencyService records an integration request's outcome by key,
 * and OperationKeys records a till operation's result. A repeat returns the recorded value instead
 * of running the write again.
 */
using Lanverex.Application.Integrations;
using Lanverex.Application.Retail;
using Lanverex.Domain.Common;

namespace Lanverex.Application.Tests;

public class IdempotencyTests
{
    [Fact]
    public async Task A_repeated_request_key_replays_the_recorded_outcome_without_writing_again()
    {
        var store = new Store();
        var service = new IdempotencyService(store, store, store, store);
        var integration = Guid.NewGuid();
        var writes = 0;
        // The counter shows how many times the work actually ran.
        Task<int> Write() => Task.FromResult(++writes);

        var first = await service.RunAsync(integration, "req-1", "hash-a", Write, n => $"{{\"n\":{n}}}");
        // With the same integration, key and hash, the second call returns the serialized first
        // outcome as Replayed and never calls Write.
        var second = await service.RunAsync(integration, "req-1", "hash-a", Write, n => $"{{\"n\":{n}}}");

        Assert.Null(first.Replayed);
        Assert.Equal(1, first.Result);
        Assert.Equal("{\"n\":1}", second.Replayed?.Response);
        Assert.Equal(1, writes);
    }

    [Fact]
    public async Task An_operation_key_runs_its_write_once_and_refuses_another_kind_of_document()
    {
        var store = new Store();
        var keys = new OperationKeys(store, store, store, store);
        var actor = new Actor(Guid.NewGuid(), "ANA", new HashSet<string>(), "CAJA 1", 0);
        var key = Guid.NewGuid();
        var writes = 0;
        Task<string> Sale() => Task.FromResult("venta " + ++writes);

        Assert.Equal("venta 1", await keys.RunOnceAsync(key, OperationKind.Sale, actor, Sale, _ => null, default));
        Assert.Equal("venta 1", await keys.RunOnceAsync(key, OperationKind.Sale, actor, Sale, _ => null, default));
        // Reusing the key under another operation kind is refused rather than replayed.
        var reused = await Assert.ThrowsAsync<AppException>(() =>
            keys.RunOnceAsync(key, OperationKind.Purchase, actor, Sale, _ => null, default));
        Assert.Equal("operation.key_reused", reused.Code);
        Assert.Equal(1, writes);
    }
}
