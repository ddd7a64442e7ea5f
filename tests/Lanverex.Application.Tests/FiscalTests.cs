/*
 * Checks the fiscal side. FiscalIssuer.Problems lists missing business or buyer data before an
 * electronic document is issued, and FiscalService.ProcessQueueAsync resends queued electronic
 * documents. The queue test wires a provider that fails its first call, a training mode that is
 * always off and the in-memory store. It then runs the queue twice, moving the clock on between
 * passes.
 */
using Lanverex.Application.Fiscal;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Domain.Sales;
using Microsoft.Extensions.Logging.Abstractions;
using Lanverex.Domain.Common;
using Lanverex.Domain.Fiscal;

namespace Lanverex.Application.Tests;

public class FiscalTests
{
    [Theory]
    [InlineData(FiscalProvider.Taxxa, 3)]
    [InlineData(FiscalProvider.Simulator, 0)]
    public void The_dian_precheck_asks_a_real_provider_for_the_business_data(FiscalProvider provider, int problems)
    {
        // The second field is empty here, where the queue test gives a number; for this profile a
        // non-simulator provider reports 3 problems and the simulator reports none.
        var business = new BusinessProfile("MI TIENDA", "", "CO", "America/Bogota");
        // The final-consumer buyer, the same party that the queue test's document carries.
        var buyer = new FiscalIssuer.Party(13, FiscalIssuer.FinalConsumerDocument, "CONSUMIDOR FINAL", null);

        Assert.Equal(problems, FiscalIssuer.Problems(buyer, business, provider).Count);
    }
}

public class FiscalQueueTests
{
    /// <summary>A provider that cannot be reached on the first send and accepts from then on.</summary>
    private sealed class FlakyProvider : IFiscalProvider
    {
        /// <summary>
        /// Counts every call through SubmitAsync, including status checks, which delegate to it.
        /// </summary>
        public int Calls { get; private set; }
        public FiscalProvider Kind => FiscalProvider.Simulator;
        /// <summary>
        /// The first call throws, as an unreachable host would; every later call is accepted with a
        /// code built from the document number.
        /// </summary>
        public Task<FiscalResult> SubmitAsync(FiscalDocumentData d, FiscalCredentials c, CancellationToken ct) =>
            ++Calls == 1 ? throw new HttpRequestException("Sin conexión") : Task.FromResult(new FiscalResult(FiscalOutcome.Accepted, "CUFE-" + d.Number));
        public Task<FiscalResult> GetStatusAsync(FiscalDocumentData d, FiscalCredentials c, CancellationToken ct) => SubmitAsync(d, c, ct);
        /// <summary>
        /// The queue path must not reach these, or the test would fail with NotSupportedException.
        /// </summary>
        public Task<byte[]> DownloadXmlAsync(FiscalDocumentData d, FiscalCredentials c, CancellationToken ct) => throw new NotSupportedException();
        public Task<FiscalResult> TestConnectionAsync(FiscalCredentials c, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<FiscalResolution>> GetResolutionsAsync(FiscalCredentials c, CancellationToken ct) => throw new NotSupportedException();
        public Task<FiscalPartyInfo?> LookupPartyAsync(int t, string d, FiscalCredentials c, CancellationToken ct) => throw new NotSupportedException();
    }

    private sealed class NoTraining : ITrainingMode
    {
        public bool IsActive => false;
        public TrainingState Current => null!;
        public Task StartAsync(TrainingState state, CancellationToken ct = default) => Task.CompletedTask;
        public Task<TrainingState> EndAsync(CancellationToken ct = default) => Task.FromResult<TrainingState>(null!);
    }

    [Fact]
    public async Task The_queue_sends_again_a_document_the_provider_could_not_take()
    {
        var store = new Store();
        store.Add(new BusinessProfile("MI TIENDA", "900123456", "CO", "America/Bogota"));
        // Invoices numbered 1 to 100 under the FE prefix; the document below takes number 1 from
        // this range.
        var range = new NumberingRange(ElectronicDocumentKind.Invoice, "FE", 1, 100, "18760000001", new(2026, 1, 1), new(2026, 1, 1), new(2027, 12, 31), null, null);
        store.Add(range);
        var sale = new Sale(SaleKind.Sale, "V-1", store.UtcNow, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "Ana", Guid.NewGuid(), "CONSUMIDOR FINAL", FiscalIssuer.FinalConsumerDocument);
        store.Add(sale);
        var doc = new ElectronicDocument(sale.Id, ElectronicDocumentKind.Invoice, range, 1, store.UtcNow, FiscalEnvironment.Test,
            FiscalProvider.Simulator, 13, FiscalIssuer.FinalConsumerDocument, "CONSUMIDOR FINAL", null, null);
        store.Add(doc);
        var provider = new FlakyProvider();
        var reference = new ReferenceData(store, store, null!, new Lanverex.Countries.CountryRegistry([]));
        var fiscal = new FiscalService(store, store, store, store, null!, [provider], null!, reference, null!, null!, null!,
            store, NullLogger<FiscalService>.Instance, new NoTraining());

        store.UtcNow = store.UtcNow.AddHours(1);
        await fiscal.ProcessQueueAsync(20, default);
        // Read between the passes: after the failed send the document is still Pending rather than
        // rejected, so the next pass sends it again.
        var afterOutage = doc.Status;
        store.UtcNow = store.UtcNow.AddHours(1);
        await fiscal.ProcessQueueAsync(20, default);

        // Two calls in total: the failed send and the accepted one.
        Assert.Equal((ElectronicStatus.Pending, ElectronicStatus.Accepted, "CUFE-" + doc.Number, 2), (afterOutage, doc.Status, doc.Cufe, provider.Calls));
    }
}
