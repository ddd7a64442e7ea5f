using Lanverex.Application.Integrations;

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
        Task<int> Write() => Task.FromResult(++writes);

        var first = await service.RunAsync(integration, "req-1", "hash-a", Write, n => $"{{\"n\":{n}}}");
        var second = await service.RunAsync(integration, "req-1", "hash-a", Write, n => $"{{\"n\":{n}}}");

        Assert.Null(first.Replayed);
        Assert.Equal(1, first.Result);
        Assert.Equal("{\"n\":1}", second.Replayed?.Response);
        Assert.Equal(1, writes);
    }
}
