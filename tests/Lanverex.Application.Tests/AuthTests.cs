/*
 * Tests for PIN sign-in and lockout, device approval, supervisor authorization, remote and
 * order-taker permission trimming, user administration and first setup. Every service is built
 * over the single `_store` instance, passed for each of its store arguments, so a test reads back
 * users, roles, audit entries and counts through `_store` after calling a service. `Terminals`,
 * `Auth` and `Reference` do the wiring. `Auth` builds a fresh `TerminalService` on each call, so
 * an approval made by one service is seen by another only through the shared store. Callers are
 * local by default; `InternetOrigin` makes the terminal service see a remote request.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Auth;
using Lanverex.Application.Retail;
using Lanverex.Application.Setup;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Users;
using Microsoft.Extensions.Options;

namespace Lanverex.Application.Tests;

public class AuthTests
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test starts with its own
    /// empty store and sees no data from another test.
    /// </summary>
    private readonly Store _store = new();

    /// <summary>
    /// With no origin given the caller is local. Passing another `IRequestOrigin` is how a test
    /// checks what changes for remote requests.
    /// </summary>
    private TerminalService Terminals(IRequestOrigin? origin = null) =>
        new(_store, _store, _store, _store, origin ?? new LocalRequestOrigin(), new NoHostPrivacy());

    /// <summary>
    /// The same local origin is passed for both origin arguments. The security options are the only
    /// per-test input, so a test can tighten the lockout rules.
    /// </summary>
    private AuthService Auth(SecurityOptions options) =>
        new(_store, _store, _store, _store, Terminals(), _store, _store, _store, new LoginAttemptThrottle(),
            new FingerprintService(_store, null!, _store), _store, Options.Create(options),
            new LocalRequestOrigin(), new LocalRequestOrigin(), Reference());

    /// <summary>
    /// Only the Colombian country pack is registered, the one the business profile's "CO" country
    /// code and the setup request refer to.
    /// </summary>
    private ReferenceData Reference() => new(_store, _store, null!, new CountryRegistry([new Lanverex.Countries.Colombia.ColombiaPack()]));

    [Fact]
    public async Task Wrong_pins_lock_the_user_and_then_even_the_right_pin_is_refused()
    {
        var user = _store.AddUser("ANA", "1234", "sales.create");
        // With a limit of 3 failures, the first two wrong PINs (loop below) are refused as plain
        // `auth.invalid`.
        var auth = Auth(new SecurityOptions { MaxFailedAttempts = 3, LockoutMinutes = 5 });

        for (var i = 0; i < 2; i++)
        {
            var wrong = await Assert.ThrowsAsync<AppException>(() => auth.LoginWithPinAsync(new PinLoginRequest(user.Id, "9999", "CAJA 1")));
            Assert.Equal("auth.invalid", wrong.Code);
        }
        // The third failure reaches the limit, so it is reported as a lock, not as another invalid
        // PIN.
        var third = await Assert.ThrowsAsync<AppException>(() => auth.LoginWithPinAsync(new PinLoginRequest(user.Id, "9999", "CAJA 1")));
        Assert.Equal(AppErrorKind.Locked, third.Kind);

        // Once locked, even the right PIN "1234" is refused with `auth.locked` during the
        // five-minute lockout, and the lock itself was written to the audit log.
        var right = await Assert.ThrowsAsync<AppException>(() => auth.LoginWithPinAsync(new PinLoginRequest(user.Id, "1234", "CAJA 1")));
        Assert.Equal("auth.locked", right.Code);
        Assert.Contains(_store.Query<Domain.Auditing.AuditEntry>(), a => a.Action == "auth.user_locked" && a.UserId == user.Id);
    }

    [Fact]
    public async Task The_right_pin_on_an_approved_device_opens_a_session_with_the_role_permissions()
    {
        _store.Add(new Domain.Common.BusinessProfile("MI TIENDA", "900123456", "CO", "America/Bogota"));
        var manager = _store.AddUser("LUIS", "5678", "users.manage", "sales.create");

        // A manager signing in on a device not seen before is still admitted, because a
        // `users.manage` holder approves the device (see the next test).
        var session = await Auth(new SecurityOptions()).LoginWithPinAsync(
            new PinLoginRequest(manager.Id, "5678", "CAJA 1", "windows", "dev-1"));

        Assert.Equal("token:" + manager.Id, session.Token);
        // The role was given `users.manage` first, yet the session is expected to list
        // `sales.create` first, so the permissions come back sorted, not in the role's order.
        Assert.Equal(["sales.create", "users.manage"], session.Permissions);
        Assert.NotNull(manager.LastLoginUtc);
        Assert.Contains(_store.Query<Domain.Auditing.AuditEntry>(), a => a.Action == "auth.login" && a.UserId == manager.Id);
    }

    [Fact]
    public async Task A_new_device_waits_for_approval_until_a_manager_signs_in_on_it()
    {
        var cashier = _store.AddUser("ANA", "1234", "sales.create");
        var manager = _store.AddUser("LUIS", "5678", "users.manage");
        var terminals = Terminals();

        // A cashier alone cannot admit an unknown device: the call is refused with
        // `terminal.pending` and `dev-1` stays unapproved.
        var pending = await Assert.ThrowsAsync<AppException>(() => terminals.AdmitAsync(cashier,
            _store.Query<Role>().Single(r => r.Id == cashier.RoleId), new PinLoginRequest(cashier.Id, "1234", "CAJA 1", DeviceId: "dev-1")));
        Assert.Equal("terminal.pending", pending.Code);
        Assert.False(await terminals.IsApprovedDeviceAsync("dev-1"));

        // The manager's sign-in on the same device approves it and returns its terminal id. After
        // that the cashier is admitted to that very terminal.
        var id = await terminals.AdmitAsync(manager, _store.Query<Role>().Single(r => r.Id == manager.RoleId),
            new PinLoginRequest(manager.Id, "5678", "CAJA 1", DeviceId: "dev-1"));
        Assert.NotNull(id);
        Assert.True(await terminals.CanWorkAsync(id!.Value));
        Assert.Equal(id, await terminals.AdmitAsync(cashier, _store.Query<Role>().Single(r => r.Id == cashier.RoleId),
            new PinLoginRequest(cashier.Id, "1234", "CAJA 1", DeviceId: "dev-1")));
    }

    [Fact]
    public async Task A_device_approved_on_the_local_network_is_asked_again_from_the_internet()
    {
        var manager = _store.AddUser("LUIS", "5678", "users.manage");
        var role = _store.Query<Role>().Single(r => r.Id == manager.RoleId);
        // Approval is made from a local origin.
        await Terminals().AdmitAsync(manager, role, new PinLoginRequest(manager.Id, "5678", "CAJA 1", DeviceId: "dev-1"));

        // Same manager and device, but from a remote origin: the local approval is not carried
        // over, so even a manager gets `terminal.pending`.
        var remote = await Assert.ThrowsAsync<AppException>(() => Terminals(new InternetOrigin()).AdmitAsync(manager, role,
            new PinLoginRequest(manager.Id, "5678", "CAJA 1", DeviceId: "dev-1")));
        Assert.Equal("terminal.pending", remote.Code);
    }

    /// <summary>
    /// An origin whose only relevant trait is `IsRemote` being true; the address just fills the
    /// interface.
    /// </summary>
    private sealed class InternetOrigin : IRequestOrigin
    {
        public bool IsRemote => true;
        public string ClientAddress => "203.0.113.5";
    }

    [Fact]
    public async Task Managing_terminals_needs_the_users_permission()
    {
        // The actor holds only `sales.create`, so listing terminals is refused with the
        // `Forbidden` kind rather than an error code.
        var actor = new Actor(Guid.NewGuid(), "ANA", new HashSet<string> { "sales.create" }, "CAJA 1", 0);
        var denied = await Assert.ThrowsAsync<AppException>(() => Terminals().ListAsync(actor));
        Assert.Equal(AppErrorKind.Forbidden, denied.Kind);
    }

    [Fact]
    public async Task A_supervisor_pin_authorizes_only_the_permissions_of_the_supervisor_role()
    {
        // Two supervisors, but only SUPER's role holds `sales.void`.
        _store.AddUser("SUPER", "7777", "sales.void");
        _store.AddUser("OTRO", "8888", "sales.discount");
        var cashier = new Actor(Guid.NewGuid(), "ANA", new HashSet<string> { "sales.create" }, "CAJA 1", 0);
        var service = new SupervisorAuthorizationService(_store, _store, _store, _store, _store, _store,
            new FingerprintService(_store, null!, _store), Options.Create(new SecurityOptions()));

        // The PIN alone picks the supervisor: 7777 grants `sales.void` and reports SUPER's name.
        var granted = await service.AuthorizeAsync(cashier, new SupervisorAuthorizationRequest("7777", "sales.void", "cliente devolvió"));
        Assert.Equal("SUPER", granted.SupervisorName);
        // PIN 8888 belongs to a role with only `sales.discount`, so the same permission is denied.
        // The denial is counted once against the cashier's user id.
        var denied = await Assert.ThrowsAsync<AppException>(() =>
            service.AuthorizeAsync(cashier, new SupervisorAuthorizationRequest("8888", "sales.void", "otra vez")));
        Assert.Equal("auth.supervisor_denied", denied.Code);
        Assert.Equal(1, await _store.CountSinceAsync("auth.supervisor_denied", cashier.UserId, DateTime.MinValue.ToUniversalTime()));
    }

    [Fact]
    public void Remote_and_order_taker_sessions_only_lose_permissions()
    {
        // Without POS access a remote session keeps only `reports.view`; with it, the role is
        // unchanged. An order taker keeps only `tables.operate`. Each result is a subset of the
        // role.
        string[] role = ["sales.create", "tables.operate", "reports.view"];
        Assert.Equal(["reports.view"], RemoteAccessRules.Effective(role, remote: true, allowPos: false));
        Assert.Equal(role, RemoteAccessRules.Effective(role, remote: true, allowPos: true));
        Assert.Equal(["tables.operate"], OrderTakerRules.Effective(role, orderTaker: true));
    }

    [Fact]
    public async Task A_role_change_refused_as_the_last_admin_does_not_warn_the_owner_later()
    {
        var owner = new Owner();
        var admin = new Lanverex.Application.Admin.AdminService(_store, _store, _store, _store, null!, null!, _store, _store, _store,
            new FingerprintService(_store, null!, _store), owner, new NoHostPrivacy(), new NoModules());
        var luis = _store.AddUser("LUIS", "5678", "users.manage", "antifraud.view");
        var caja = new Role("CAJA", false, ["sales.create"]);
        _store.Add(caja);
        var actor = new Actor(luis.Id, "LUIS", new HashSet<string> { "users.manage", "antifraud.view", "sales.create" }, "CAJA 1", 0);

        // LUIS is the only user with `users.manage`. Moving him to CAJA, which lacks it, would
        // leave no administrator, so it is refused with `admin.last_admin`.
        var refused = await Assert.ThrowsAsync<AppException>(() =>
            admin.UpdateUserAsync(actor, luis.Id, new UpdateUserRequest("LUIS", caja.Id, true, null)));
        Assert.Equal("admin.last_admin", refused.Code);
        // A later successful save must send nothing to the owner, which shows the refused change
        // left no pending warning behind.
        await admin.CreateUserAsync(actor, new CreateUserRequest("ANA", caja.Id, "2222"));

        Assert.Empty(owner.Sent);
    }

    [Fact]
    public async Task A_deactivated_user_stays_in_the_user_list_to_be_reactivated()
    {
        var admin = new Lanverex.Application.Admin.AdminService(_store, _store, _store, _store, null!, null!, _store, _store, _store,
            new FingerprintService(_store, null!, _store), new Owner(), new NoHostPrivacy(), new NoModules());
        var luis = _store.AddUser("LUIS", "5678", "users.manage");
        var caja = new Role("CAJA", false, ["sales.create"]);
        _store.Add(caja);
        var actor = new Actor(luis.Id, "LUIS", new HashSet<string> { "users.manage", "sales.create" }, "CAJA 1", 0);
        // The new user ANA gets the CAJA role and PIN 2222 before being deactivated below.
        var ana = await admin.CreateUserAsync(actor, new CreateUserRequest("ANA", caja.Id, "2222"));

        // The third argument is the active flag; false deactivates ANA without removing her.
        await admin.UpdateUserAsync(actor, ana.Id, new UpdateUserRequest("ANA", caja.Id, false, null));

        // Exactly one listed user must be ANA, and she is shown as inactive so she can be
        // reactivated.
        var listed = Assert.Single(await admin.GetUsersAsync(actor), u => u.Id == ana.Id);
        Assert.False(listed.IsActive);
    }

    /// <summary>
    /// Records each notification text and reports it as sent by email only, with no failures, so a
    /// test can assert on what reached the owner.
    /// </summary>
    private sealed class Owner : IOwnerNotifier
    {
        public List<string> Sent { get; } = [];
        public Task<(bool Email, bool WhatsApp, List<string> Failed)> NotifyAsync(string subject, string text, CancellationToken ct)
        {
            Sent.Add(text);
            return Task.FromResult((true, false, new List<string>()));
        }
    }

    [Fact]
    public async Task Setup_refuses_a_second_run()
    {
        // A user already exists, so setup counts as done and a second completion is refused with
        // `setup.already_done`.
        _store.AddUser("ADMIN", "1234", "users.manage");
        var setup = new SetupService(_store, _store, _store, _store, _store, _store, _store, Reference());
        var again = await Assert.ThrowsAsync<AppException>(() => setup.CompleteAsync(
            new SetupRequest("MI TIENDA", "900123456", "CO", null, "OTRO", "4321")));
        Assert.Equal("setup.already_done", again.Code);
    }
}
