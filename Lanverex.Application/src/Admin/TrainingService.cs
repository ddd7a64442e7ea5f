/*
 * Runs a practice session over live data. StartAsync checks the permission and that no session is
 * running, takes per-group row counts as a baseline, saves an audit entry, notifies the owner and
 * stores that baseline in the training state. EndAsync checks the same permission, limits repeated
 * wrong PINs, checks the caller's own PIN, counts again, ends the state and reports how much each
 * group grew. Both sides go through CountsAsync, so the baseline and the later counts share the
 * same labels and leave out the stock group.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;

namespace Lanverex.Application.Admin;

/// <summary>
/// Training mode: the owner practices in a live database. Starting takes a baseline of the row
/// counts; ending compares the live counts against it and reports what was practiced.
/// </summary>
public sealed class TrainingService
{
    /// <summary>
    /// Five denied PIN attempts within the fifteen-minute window block further end attempts until
    /// older denials fall out of the window.
    /// </summary>
    private const int MaxFailures = 5;
    private static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(15);

    private readonly ITrainingMode training;
    private readonly IDataResetStore counter;
    private readonly IUserRepository users;
    private readonly IPasswordHasher hasher;
    private readonly IAuditLog audit;
    private readonly IUnitOfWork uow;
    private readonly IOwnerNotifier owner;
    private readonly IClock clock;

    public TrainingService(
        ITrainingMode training,
        IDataResetStore counter,
        IUserRepository users,
        IPasswordHasher hasher,
        IAuditLog audit,
        IUnitOfWork uow,
        IOwnerNotifier owner,
        IClock clock)
    {
        this.training = training;
        this.counter = counter;
        this.users = users;
        this.hasher = hasher;
        this.audit = audit;
        this.uow = uow;
        this.owner = owner;
        this.clock = clock;
    }

    /// <summary>
    /// When no session is active, the start time and the starter are both null.
    /// </summary>
    public TrainingStatusDto Status()
    {
        var state = training.Current;
        return state is null
            ? new TrainingStatusDto(false, null, null)
            : new TrainingStatusDto(true, state.StartedUtc, state.StartedBy);
    }

    public async Task<TrainingStatusDto> StartAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("training.manage");
        if (training.IsActive) throw AppException.Conflict("training.already", "La capacitación ya está activa.");

        // One timestamp is used for both the audit entry and the stored state, so the start time
        // and its audit record match exactly.
        var now = clock.UtcNow;
        var counts = await CountsAsync(ct);
        audit.Add(new AuditEntry(now, "training.started", actor.UserId, null, actor.Terminal,
            "Empezó el modo capacitación: lo que se registre desde ahora se borra al terminar.", null));
        await uow.SaveChangesAsync(ct);
        await NotifyAsync("Empezó el modo capacitación",
            $"{actor.DisplayName} activó el modo capacitación. Mientras dure, lo que se registre es de práctica y se borra al terminar.", ct);

        // The state is stored only after the audit entry is saved and the notification is
        // attempted, so a failed save leaves training inactive.
        await training.StartAsync(new TrainingState(now, actor.UserId, actor.DisplayName, counts), ct);
        return Status();
    }

    public async Task<TrainingEndResultDto> EndAsync(Actor actor, EndTrainingRequest request, CancellationToken ct = default)
    {
        actor.Require("training.manage");
        if (!training.IsActive) throw AppException.Conflict("training.inactive", "No hay una capacitación activa.");

        var now = clock.UtcNow;
        // Denials are counted from audit entries, so the limit applies to this user and holds
        // across requests.
        if (await audit.CountSinceAsync("training.end_denied", actor.UserId, now - FailureWindow, ct) >= MaxFailures)
            throw new AppException(AppErrorKind.TooManyRequests, "training.throttled",
                "Demasiados intentos con el PIN equivocado. Espere unos minutos.");

        // This local shadows the owner-notifier field; NotifyAsync below still uses the field.
        var owner = await users.GetAsync(actor.UserId, ct);
        if (owner is null || string.IsNullOrEmpty(request.Pin) || !hasher.Verify(request.Pin, owner.PinHash))
        {
            audit.Add(new AuditEntry(now, "training.end_denied", actor.UserId, null, actor.Terminal, "PIN incorrecto al terminar la capacitación", null));
            // The denial is saved before throwing, so it counts toward the limit on the next
            // attempt.
            await uow.SaveChangesAsync(ct);
            throw AppException.Forbidden("training.pin", "El PIN no es correcto. Escriba su propio PIN.");
        }

        // The live counts against the baseline are what "practiced" means.
        var after = await CountsAsync(ct);
        var state = await training.EndAsync(ct);
        // A group missing from the baseline counts as zero, and shrinking or unchanged groups are
        // dropped. For example, ventas 12 at start and 15 now gives ventas 3, while clientes 4 and
        // 4 is left out.
        var practiced = after
            .Select(a => (Group: a.Key, Added: a.Value - state.CountsAtStart.GetValueOrDefault(a.Key)))
            .Where(a => a.Added > 0)
            .ToDictionary(a => a.Group, a => a.Added);

        var summary = practiced.Count == 0
            ? "no se registró nada"
            : string.Join(", ", practiced.Select(p => $"{p.Key} {p.Value:N0}"));
        // A session of 89.6 minutes is reported as 90.
        var minutes = (int)Math.Round((now - state.StartedUtc).TotalMinutes);
        audit.Add(new AuditEntry(now, "training.ended", actor.UserId, null, actor.Terminal,
            $"Terminó el modo capacitación que empezó {state.StartedBy} ({minutes:N0} min). Se borró lo practicado: {summary}.", null));
        await uow.SaveChangesAsync(ct);
        await NotifyAsync("Terminó el modo capacitación",
            $"{actor.DisplayName} terminó el modo capacitación ({minutes:N0} min). Se borró lo practicado: {summary}.", ct);

        return new TrainingEndResultDto(state.StartedUtc, now, practiced);
    }

    // The stock group (products holding stock) is not counted as "practiced"; every other group is.
    private async Task<Dictionary<string, long>> CountsAsync(CancellationToken ct) =>
        (await counter.CountAsync(ct))
            .Where(c => c.Key != DataResetGroup.InventoryZero)
            .ToDictionary(c => Label(c.Key), c => c.Value);

    /// <summary>
    /// Any group without a label here falls back to its enum name.
    /// </summary>
    private static string Label(DataResetGroup group) => group switch
    {
        DataResetGroup.Sales => "ventas",
        DataResetGroup.Purchases => "compras",
        DataResetGroup.Products => "productos",
        DataResetGroup.Customers => "clientes",
        DataResetGroup.Suppliers => "proveedores",
        DataResetGroup.Payroll => "liquidaciones de nómina",
        DataResetGroup.Employees => "empleados",
        DataResetGroup.Accounting => "comprobantes contables",
        _ => group.ToString()
    };

    /// <summary>
    /// Any notification failure except cancellation is ignored, so it never undoes an audit entry
    /// that is already saved or a change in training state.
    /// </summary>
    private async Task NotifyAsync(string subject, string text, CancellationToken ct)
    {
        try { await owner.NotifyAsync(subject, text, ct); } catch (Exception ex) when (ex is not OperationCanceledException) { }
    }
}
