/*
 * Backs a dialog that creates a user when User is null, or edits the given user otherwise.
 * Initialization loads roles and branches, copies the user's values into the form fields and
 * builds the fingerprint slots. EnrollAsync opens a child dialog for one slot and keeps the
 * returned samples on that slot. SaveAsync validates the form, derives the PIN, the new
 * enrollments and the fingers to remove from the slots, sends a create or update request, and
 * closes the dialog with a true result on success.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Admin;

/// <summary>Crear o editar un usuario con sus huellas.</summary>
public partial class UserDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public UserDto User { get; set; } = null!;
    [Inject] private IAdminClient Admin { get; set; } = null!;
    [Inject] private IStoreClient Stores { get; set; } = null!;
    [Inject] private IFingerprintReader Reader { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;

    private IReadOnlyList<RoleDto> _roles = Array.Empty<RoleDto>();
    private IReadOnlyList<BranchDto> _branches = Array.Empty<BranchDto>();
    private MudForm _form = null!;
    private string _name = string.Empty;
    private Guid _roleId;
    private IReadOnlyCollection<Guid> _branchIds = new HashSet<Guid>();
    private string _pin = string.Empty;
    private UserLoginMethod _method = UserLoginMethod.PinOrFingerprint;
    private bool _active = true;
    private bool _biometricConsent;
    private string? _error;
    private bool _busy;

    /// <summary>Una casilla de huella: un dedo y sus tomas.</summary>
    private sealed class Slot
    {
        /// <summary>El dedo, según la numeración del lector (1-10).</summary>
        public int Finger { get; set; }

        /// <summary>Ya tenía una huella registrada: si no se toca, no hay nada que enviar.</summary>
        public bool Registered { get; init; }

        /// <summary>Se desmarcó: quitar la huella al guardar.</summary>
        public bool Removed { get; set; }

        /// <summary>Las tomas del lector al pulsar "Registrar". null mientras no se ha tomado ninguna.</summary>
        public List<FingerImageDto>? Samples { get; set; }

        /// <summary>
        /// State and Css apply the same precedence: Removed first, then whether samples were taken,
        /// then Registered; e.g. a registered finger with fresh samples shows "Nueva toma" with css
        /// "new".
        /// </summary>
        public string State => Removed ? "Se quitará" : Samples is null ? (Registered ? "Registrada" : "Sin registrar") : (Registered ? "Nueva toma" : "Lista");
        public string Css => Removed ? "off" : Samples is null ? (Registered ? "ok" : "") : "new";
    }

    private readonly List<Slot> _slots = new();

    private bool UsesPin => _method is UserLoginMethod.Pin or UserLoginMethod.PinOrFingerprint;
    private bool UsesFingerprint => _method is UserLoginMethod.Fingerprint or UserLoginMethod.PinOrFingerprint;

    /// <summary>
    /// A PIN is required when creating, or when the stored method is fingerprint only; other
    /// existing users may leave it empty, which SaveAsync sends as null.
    /// </summary>
    private bool PinRequired => User is null || User.LoginMethod == UserLoginMethod.Fingerprint;

    /// <summary>
    /// Any value other than 1-9 falls to the default arm, so 10 and out-of-range numbers both read
    /// as left little finger.
    /// </summary>
    private static string FingerName(int finger) => finger switch
    {
        1 => "Pulgar derecho", 2 => "Índice derecho", 3 => "Medio derecho", 4 => "Anular derecho", 5 => "Meñique derecho",
        6 => "Pulgar izquierdo", 7 => "Índice izquierdo", 8 => "Medio izquierdo", 9 => "Anular izquierdo", _ => "Meñique izquierdo",
    };

    protected override async Task OnInitializedAsync()
    {
        _roles = await Admin.GetRolesAsync();
        // Inactive branches are dropped unless the edited user is already assigned to them, so
        // existing assignments stay visible; an ApiException leaves the list empty and the dialog
        // still opens.
        try { _branches = (await Stores.GetBranchesAsync()).Where(b => b.IsActive || User?.BranchIds?.Contains(b.Id) == true).ToList(); }
        catch (ApiException) { _branches = Array.Empty<BranchDto>(); }
        if (User is not null)
        {
            _name = User.DisplayName;
            _roleId = User.RoleId;
            _active = User.IsActive;
            _method = User.LoginMethod;
            _branchIds = new HashSet<Guid>(User.BranchIds ?? Array.Empty<Guid>());
            // Registered fingers become slots first, and the loop below only tops up to two; e.g.
            // a user with finger 7 gets slots 7 and 2, while one with three registered fingers
            // gets none added.
            foreach (var finger in User.Fingers ?? Array.Empty<int>()) _slots.Add(new Slot { Finger = finger, Registered = true });
        }
        else
        {
            // New users default to the role named "Cajero", else the first role, else Guid.Empty
            // when there are no roles.
            _roleId = _roles.FirstOrDefault(r => r.Name == "Cajero")?.Id ?? _roles.FirstOrDefault()?.Id ?? Guid.Empty;
        }
        // Un usuario tiene hasta dos huellas: dos casillas desde el inicio.
        foreach (int finger in new[] { 2 /* índice derecho */, 7 /* índice izquierdo */ })
            if (_slots.Count < 2 && _slots.All(s => s.Finger != finger)) _slots.Add(new Slot { Finger = finger });
    }

    private async Task EnrollAsync(Slot slot)
    {
        var dialog = await Dialogs.ShowAsync<FingerEnrollDialog>("Registrar " + FingerName(slot.Finger).ToLowerInvariant(),
            new DialogParameters<FingerEnrollDialog> { { x => x.Finger, FingerName(slot.Finger).ToLowerInvariant() } },
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
        var result = await dialog.Result;
        // Returns when the result is null or canceled; only a List<FingerImageDto> payload is
        // stored, and the success also clears an earlier error.
        if (result?.Canceled != false) return;
        if (result.Data is List<FingerImageDto> samples) { slot.Samples = samples; _error = null; }
    }

    private async Task SaveAsync()
    {
        await _form.ValidateAsync();
        if (!_form.IsValid) return;
        var pin = UsesPin && !string.IsNullOrEmpty(_pin) ? _pin : null;
        var enrollments = UsesFingerprint
            ? _slots.Where(s => s.Samples is not null && !s.Removed)
                .Select(s => new FingerEnrollmentDto(s.Finger, s.Samples!)).ToList()
            : new List<FingerEnrollmentDto>();
        // Registered fingers are removed when unticked or when the chosen method no longer uses
        // fingerprints, e.g. switching to Pin removes every registered finger while enrollments
        // stays empty.
        var remove = _slots.Where(s => s.Registered && (s.Removed || !UsesFingerprint)).Select(s => s.Finger).ToList();
        // Fingerprint-only login needs a new enrollment or at least one registered slot that is
        // kept.
        if (_method == UserLoginMethod.Fingerprint && enrollments.Count == 0 && _slots.All(s => !s.Registered || s.Removed))
        {
            _error = "Registre al menos una huella: este usuario entra solo con huella.";
            return;
        }
        _busy = true;
        _error = null;
        try
        {
            if (User is null)
                await Admin.CreateUserAsync(new CreateUserRequest(_name, _roleId, pin, _method, enrollments, _biometricConsent, _branchIds.ToList()));
            else
                await Admin.UpdateUserAsync(User.Id, new UpdateUserRequest(_name, _roleId, _active, pin, _method, enrollments, remove, _biometricConsent, _branchIds.ToList()));
            // Closes only after the request succeeds; an ApiException shows its message and the
            // dialog stays open, and finally re-enables the form either way.
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
