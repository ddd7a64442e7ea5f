/*
 * Checks that a purchase order sheet opened while a ReorderBasket holds items starts with those
 * items and then empties the basket. The basket, a signed-in session and blank substitutes for the
 * sheet's clients are registered before rendering. Only the document series client is stubbed, so
 * the sheet has a next number to show.
 */
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using NSubstitute;
using Lanverex.Contracts;
using Lanverex.UI;
using Lanverex.UI.Pages.Inventory;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Tests;

public class ReorderTests : BunitContext, IAsyncLifetime
{
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    [Fact]
    public void A_new_purchase_order_takes_the_reorder_lines_with_their_code_and_name()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddLanverexUi();
        var session = new ClientSession([]);
        session.SignIn(new SessionDto("t", DateTime.UtcNow.AddHours(1), Guid.NewGuid(), "ANA", "Compras", ["purchases.orders"], 0));
        Services.AddSingleton(session);
        var basket = new ReorderBasket();
        // The tuple holds a product id, a code, a name and two amounts; the test asserts that the
        // code and name reach the sheet.
        basket.Items.Add((Guid.NewGuid(), "LEC-01", "LECHE ENTERA", 12m, 3000m));
        Services.AddSingleton(basket);
        foreach (var t in new[] { typeof(IDesignedDocumentsClient), typeof(ISystemClient), typeof(IServerEndpoint), typeof(IHeldDocumentClient), typeof(IStoreClient), typeof(IInventoryAdvancedClient), typeof(ICatalogClient) })
            Services.AddSingleton(t, Substitute.For([t], []));
        var series = Substitute.For<IDocumentSeriesClient>();
        series.PeekDocumentNumberAsync(Arg.Any<NumberedDocument>()).Returns(new NextNumberDto("OC-1"));
        Services.AddSingleton(series);
        Render<MudPopoverProvider>();

        var sheet = Render<PurchaseOrderSheet>();

        sheet.WaitForAssertion(() => Assert.Contains("LECHE ENTERA", sheet.Markup));
        Assert.Contains("LEC-01", sheet.Markup);
        // The basket must be empty once the sheet has taken its lines, so a later order does not
        // start with the same items again.
        Assert.Empty(basket.Items);
    }
}
