using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

public class TransferNotices : ComponentBase, IDisposable
{
    private const string TruckIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19.5 8H17V6c0-1.1-.9-2-2-2H3c-1.1 0-2 .9-2 2v9c0 1.1.9 2 2 2 0 1.66 1.34 3 3 3s3-1.34 3-3h6c0 1.66 1.34 3 3 3s3-1.34 3-3h1c.55 0 1-.45 1-1v-3.33c0-.43-.14-.85-.4-1.2L20.3 8.4c-.19-.25-.49-.4-.8-.4zM6 18c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm13.5-8.5l1.96 2.5H17V9.5h2.5zM18 18c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1z\"/>";

    public TransferNotices()
    {
    }

    private static readonly TimeSpan Every = TimeSpan.FromMinutes(1);

    // Cuánto espera un aviso ya mostrado antes de volver a mostrarse.
    private static readonly TimeSpan Repeat = TimeSpan.FromMinutes(15);

    private Timer? _timer;

    // Lo ya mostrado, con la hora en que se mostró por última vez.
    private readonly Dictionary<(Guid Id, TransferNoticeKind Kind, DateTime Utc), DateTime> _shown = new();

    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;
    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = null!;

    protected override void OnInitialized()
    {
        // The first check runs 8 seconds after start, then every minute. The timer fires off the
        // render thread, so each check goes through InvokeAsync.
        _timer = new Timer(_ => InvokeAsync(CheckAsync), null, TimeSpan.FromSeconds(8), Every);
    }

    // Le importan a quien recibe y a quien traslada; quien solo vende no tiene por qué
    // estar oyendo los traslados entre bodegas.
    private bool Interested => Session.Has("inventory.receive") || Session.Has("inventory.transfers");

    private async Task CheckAsync()
    {
        // The timer keeps ticking, so a user who later signs in or gains a permission starts
        // getting notices at the next tick.
        if (!Session.IsAuthenticated || !Interested)
        {
            return;
        }

        IReadOnlyList<TransferNoticeDto> notices;
        try
        {
            notices = await Inventory.GetTransferNoticesAsync();
        }
        catch (Exception)
        {
            // A failed request is dropped without a message, and the next tick retries.
            return;
        }

        var now = DateTime.UtcNow;

        foreach (var notice in notices)
        {
            // The event time is part of the key, so a new arrival or rejection of the same
            // transfer counts as a new notice.
            var key = (notice.Id, notice.Kind, notice.Utc);

            // For example, a notice shown at 10:00 is skipped at the 10:01 to 10:14 checks and
            // shown again at 10:15. This repeats for as long as the server keeps returning it.
            if (_shown.TryGetValue(key, out var shown) && now - shown < Repeat)
            {
                continue;
            }

            _shown[key] = now;
            Show(notice);
        }
    }

    private void Show(TransferNoticeDto n)
    {
        string text;
        Severity severity;

        // Any kind other than Incoming is worded as a rejection.
        if (n.Kind != TransferNoticeKind.Incoming)
        {
            text = $"{n.By} rechazó el traslado {n.Number} hacia {n.To}: {n.Reason}";
            severity = Severity.Warning;
        }
        else
        {
            text = $"Llegó el traslado {n.Number} de {n.From} para {n.To}. Revíselo y acéptelo o recházelo.";
            severity = Severity.Info;
        }

        // No se cierra solo; el botón lleva a la pantalla de aceptar o rechazar.
        Snackbar.Add(text, severity, options =>
        {
            options.RequireInteraction = true;
            options.Icon = TruckIcon;
            options.Action = "Revisar";
            options.ActionColor = Color.Primary;
            options.OnClick = _ => TransferReviewDialog.ShowAsync(Dialogs, n.Id);
        }, key: $"traslado-{n.Id}-{n.Kind}");
    }

    public void Dispose()
    {
        _timer?.Dispose();
    }
}
