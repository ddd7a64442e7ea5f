using System.Text.Json;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Reporting;
using Lanverex.Application.Reporting.Documents;
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Domain.Restaurant;

namespace Lanverex.Application.Restaurant;

public sealed partial class RestaurantService
{
    /// <summary>
    /// Comanda a cocinas: cada comanda se imprime en la impresora de su cocina, con el diseño
    /// "comanda" si hay uno asignado o con el contenido guardado en la comanda. Sin impresora
    /// configurada la comanda se marca como solo pantalla de cocina.
    ///
    /// En kitchen = Screen la impresión se salta, salvo las comandas de tipo
    /// <see cref="KitchenTicketKind.PreBill"/>, que imprimen SIEMPRE.
    /// </summary>
    public async Task PrintKitchenTicketsAsync(IReadOnlyCollection<Guid> ticketIds, CancellationToken ct = default)
    {
        var tickets = await data.ListAsync(
            data.Query<KitchenTicket>().Where(t => ticketIds.Contains(t.Id)), ct);
        var business = await reference.BusinessAsync(ct);
        bool kitchenOnly = business.KitchenOutput == KitchenOutput.Screen;
        // All stations load in one query so the loop does no per-ticket lookups.
        var stationIds = tickets.Where(t => t.StationId.HasValue)
            .Select(t => t.StationId!.Value).Distinct().ToList();
        var stations = (await data.ListAsync(
            data.Query<KitchenStation>().Where(s => stationIds.Contains(s.Id)), ct)).ToDictionary(s => s.Id);
        // The design is checked once for the whole batch, not once per ticket.
        bool hasDesign = await designs.AssignedAsync("comanda", null, ct) is not null;
        // Tickets that already have PrintedUtc are skipped, so calling this again does not
        // reprint them.
        foreach (var ticket in tickets.Where(t => t.PrintedUtc is null))
        {
            KitchenStation? station = ticket.StationId is { } sid && stations.TryGetValue(sid, out var st) ? st : null;
            // In Screen mode only PreBill tickets reach a printer. Every other kind is marked
            // screen-only without a print attempt.
            if (kitchenOnly && ticket.Kind != KitchenTicketKind.PreBill)
            {
                ticket.MarkPrinted("Solo pantalla de cocina", clock.UtcNow);
                continue;
            }

            // This also covers tickets with no StationId and stations not found in the lookup.
            if (station?.Printer is null)
            {
                ticket.MarkPrinted("Solo pantalla de cocina", clock.UtcNow);
                continue;
            }

            var designed = hasDesign
                ? await designs.TryPrintAsync("comanda", ticket.Id, null, ticket.Title, ct)
                : null;
            var content = designed
                ?? JsonSerializer.Deserialize<PrintDocumentDto>(ticket.Content, Json);
            int width = station.PaperWidthMm;
            // Each attempt gets its own linked source, so the backup gets a full PrintTimeout
            // instead of what the primary left. Caller cancellation still stops both.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(PrintTimeout);
            string? error = await SafePrintAsync(station.Printer, content!, width, cts.Token);
            if (error is null)
            {
                ticket.MarkPrinted(station.Printer, clock.UtcNow);
                continue;
            }

            // Respaldo automático: si la impresora primaria falla (apagada, sin papel, cable
            // caído) y la estación tiene respaldo configurado, reintenta UNA sola vez con el
            // mismo formato. Si el respaldo también falla, la comanda queda fallida con el
            // error de la primaria y el del respaldo.
            if (station.BackupPrinter is { } backup)
            {
                using var cts2 = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts2.CancelAfter(PrintTimeout);
                // The backup copy keeps the same document but adds a centered header naming the
                // original station, so staff at the backup can tell whose ticket it is.
                var rescue = content! with
                {
                    Lines =
                    [
                        new PrintLine(PrintLineKind.Text, $"RESPALDO DE {station.Name}",
                            PrintAlign.Center, true),
                        .. content!.Lines
                    ]
                };
                string? rescueError = await SafePrintAsync(backup, rescue, width, cts2.Token);
                if (rescueError is null)
                {
                    /* La impresora que de verdad salió es la de respaldo. */
                    ticket.MarkPrinted(backup, clock.UtcNow);
                    continue;
                }
                error = $"{error} · Respaldo: {rescueError}";
            }

            ticket.MarkFailed(error);
        }
        // A single save persists every printed, screen-only and failed mark from the batch.
        await uow.SaveChangesAsync(ct);
    }

    /// <summary>
    /// QUÉ: la cocina avanza un plato — cuándo se empezó a prepararlo, cuándo salió lista
    /// su comanda y cuándo el mesero la entregó.
    /// </summary>
    public async Task SetKitchenStepAsync(Guid itemId, KitchenStepKind step, Actor actor, CancellationToken ct = default)
    {
        // kitchen.view alone is enough. Without it, tables.operate is required.
        if (!actor.Has("kitchen.view")) actor.Require("tables.operate");
        var sale = await data.FirstOrDefaultAsync(
            data.Query<DiningOrder>().Where(o => o.Items.Any(i => i.Id == itemId)), ct)
            ?? throw AppException.NotFound("order.item_not_found", "El plato ya no está en ninguna cuenta.");
        var item = sale.Item(itemId);
        // This is read before the step changes, so the Pos notice fires only when the dish enters
        // Preparing, not when it stays there.
        bool wasRunning = item.CurrentKitchenStep == KitchenStep.Preparing;
        item.SetKitchenStep((KitchenStep)step, clock.UtcNow);
        await uow.SaveChangesAsync(ct);
        await events.PublishAsync(RestaurantChange.Kitchen, ct);                    // la mesa ve el progreso COCINA → LISTO
        await events.PublishAsync(RestaurantChange.Floor, ct);
        if (!wasRunning && item.CurrentKitchenStep == KitchenStep.Preparing)
            await events.PublishAsync(RestaurantChange.Floor, ct);                    // el plato entró en preparación
    }
}
