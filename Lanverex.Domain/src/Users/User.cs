using System.Collections.Generic;
using System.Linq;
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Users;

/// <summary>Un operador del sistema. Entra con PIN o con huella, según su forma de ingreso.</summary>
public class User : Entity, IDeletable
{
    public const int MinPinLength = 4;
    /// <summary>El PIN tiene de cuatro a ocho dígitos.</summary>
    public const int MaxPinLength = 8;

    private User()
    {
        DisplayName = string.Empty;
        PinHash = string.Empty;
        PinLookup = string.Empty;
    }

    public User(string displayName, Guid roleId, string pinHash, string pinLookup)
    {
        // Rename throws on a blank name, so a user can never be built without one.
        DisplayName = string.Empty; // se asigna abajo, pasando por Rename
        Rename(displayName);
        RoleId = roleId;
        PinHash = pinHash;
        PinLookup = pinLookup;
        IsActive = true;
    }

    /// <summary>Una cuenta técnica que mantiene el sistema; nace desactivada.</summary>
    public bool IsIntegration { get; private set; }

    /// <summary>
    /// The initializer runs after the constructor and overrides its IsActive = true.
    /// </summary>
    public static User ForIntegration(string displayName, Guid roleId, string pinHash, string pinLookup) =>
        new(displayName, roleId, pinHash, pinLookup) { IsIntegration = true, IsActive = false };

    public string DisplayName { get; private set; }
    public Guid RoleId { get; private set; }
    public Role Role { get; private set; } = null!;

    /// <summary>Hash del PIN; el texto en claro nunca se almacena.</summary>
    public string PinHash { get; private set; }

    /// <summary>Impresión del PIN que sirve para encontrar al usuario al ingresar el PIN sin
    /// guardarlo en claro; el hash sigue siendo lo que vale al verificar.</summary>
    public string PinLookup { get; private set; }

    public bool IsActive { get; private set; }

    // Intentos fallidos consecutivos con este usuario: al llegar al máximo la cuenta se bloquea por un tiempo.
    public int FailedAttempts { get; private set; }
    public DateTime? LockedUntilUtc { get; private set; }
    /// <summary>Bloqueos consecutivos: con cada uno crece el tiempo de bloqueo, hasta un tope.</summary>
    public int ConsecutiveLockouts { get; private set; }
    public DateTime? LastLoginUtc { get; private set; }

    /// <summary>Forma de ingreso de la cuenta: PIN, huella o cualquiera de las dos.</summary>
    public LoginMethod LoginMethod { get; private set; }

    /// <summary>Cuándo se informó y aceptó a este usuario el aviso sobre guardar datos biométricos; nulo
    /// si nunca. Solo se registra la primera vez.</summary>
    public DateTime? BiometricConsentUtc { get; private set; }

    /// <summary>
    /// The ??= keeps the first recorded moment, so later calls never move it.
    /// </summary>
    public void RecordBiometricConsent(DateTime utc) => BiometricConsentUtc ??= utc;

    /// <summary>Entra con PIN: forma de ingreso PIN o cualquiera de las dos.</summary>
    public bool AllowsPin => LoginMethod is LoginMethod.Pin or LoginMethod.PinOrFingerprint;
    /// <summary>Entra con huella: forma de ingreso huella o cualquiera de las dos.</summary>
    public bool AllowsFingerprint => LoginMethod is LoginMethod.Fingerprint or LoginMethod.PinOrFingerprint;

    public void SetLoginMethod(LoginMethod method)
    {
        // IsDefined rejects integers cast to LoginMethod that are not named members.
        if (!Enum.IsDefined(method)) throw new DomainException("user.login_method", "Forma de ingreso no válida.");
        LoginMethod = method;
    }

    /// <summary>El PIN tiene de cuatro a ocho dígitos ASCII.</summary>
    public static void ValidatePinFormat(string? pin)
    {
        // IsAsciiDigit accepts only '0'–'9', so other Unicode digits fail even when they look
        // numeric.
        if (string.IsNullOrEmpty(pin) || pin.Length is < MinPinLength or > MaxPinLength || !pin.All(char.IsAsciiDigit))
            throw new DomainException("user.pin_invalid", $"El PIN debe tener entre {MinPinLength} y {MaxPinLength} dígitos.");
    }

    public void Rename(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName)) throw new DomainException("user.name_required", "El usuario necesita un nombre.");
        // The stored name is whatever Names.Upper returns, not the raw input.
        DisplayName = Names.Upper(displayName);
    }

    public void ChangeRole(Guid roleId) => RoleId = roleId;

    /// <summary>Sucursales donde puede vender y donde se listan sus ventas, en CSV. Null =
    /// sin restricción (acceso a todas).</summary>
    public string? BranchIds { get; private set; }

    /// <summary>
    /// BranchIds null and BranchIds holding nothing both produce an empty list. CanUseBranch, not
    /// this list, decides whether access is unrestricted.
    /// </summary>
    public IReadOnlyList<Guid> AllowedBranches =>
        (BranchIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();

    public bool CanUseBranch(Guid branchId) =>
        BranchIds is null || AllowedBranches.Contains(branchId);

    public void SetBranches(IEnumerable<Guid>? branchIds)
    {
        var list = branchIds?.Distinct().ToList();
        // Duplicates are dropped. A null or empty input stores null, which means every branch, not
        // none.
        BranchIds = list is { Count: > 0 } ? string.Join(',', list) : null;
    }

    public void SetPin(string pinHash, string pinLookup)
    {
        PinHash = pinHash;
        PinLookup = pinLookup;
        // Setting a new PIN also clears the attempt counter, the lock and the escalation.
        Unlock(); // el cambio de clave desbloquea la cuenta
    }

    public void Deactivate() => IsActive = false;
    public void Activate() => IsActive = true;

    /// <summary>Momento del borrado. Nulo mientras tanto: el borrado es reversible.</summary>
    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    /// <summary>Borrado lógico: la cuenta queda inactiva, con el PIN reemplazado por uno inutilizable y la
    /// forma de ingreso en <see cref="LoginMethod.Pin"/>, de modo que una huella guardada no la acceda.</summary>
    public void MarkDeleted(Guid userId, DateTime nowUtc, string unusablePinHash, string unusablePinLookup)
    {
        // The PIN is replaced and the login method is forced to PIN, so neither the old PIN nor an
        // enrolled fingerprint can reach the account.
        IsActive = false;
        PinHash = unusablePinHash;
        PinLookup = unusablePinLookup;
        LoginMethod = LoginMethod.Pin;
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }

    /// <summary>Anula el borrado. No reactiva la cuenta ni restituye el PIN.</summary>
    public void Restore()
    {
        // Only the deletion marks are cleared. IsActive, PinHash and LoginMethod keep what
        // MarkDeleted set.
        DeletedUtc = null;
        DeletedById = null;
    }

    /// <summary>
    /// The comparison is strict, so at exactly LockedUntilUtc the account counts as unlocked.
    /// </summary>
    public bool IsLocked(DateTime nowUtc) => LockedUntilUtc is { } until && until > nowUtc;

    /// <summary>Suma el intento fallido del usuario; al llegar a <paramref name="maxAttempts"/> bloquea la
    /// cuenta y reinicia el contador. Con <paramref name="maxLockout"/> el tiempo de bloqueo se duplica con
    /// cada bloqueo consecutivo hasta ese tope; un ingreso correcto —<see cref="RegisterSuccessfulLogin"/>—
    /// lo reinicia.</summary>
    public bool RegisterFailedAttempt(DateTime nowUtc, int maxAttempts, TimeSpan lockout, TimeSpan? maxLockout = null)
    {
        // The count goes up before the comparison, so maxAttempts = 3 locks on the third failure,
        // and maxAttempts ≤ 1 locks on the first.
        FailedAttempts++;
        if (FailedAttempts < maxAttempts) return false;
        var wait = lockout;
        if (maxLockout is { } cap)
        {
            // The doubling is clamped to the cap. With a 5-minute base and a 60-minute cap,
            // lockouts go 5, 10, 20, 40, 60, 60… The shift stops at 20 doublings.
            wait = TimeSpan.FromTicks(Math.Min(cap.Ticks, lockout.Ticks * (1L << Math.Min(ConsecutiveLockouts, 20))));
            // This applies only when the cap is smaller than the base; the base then wins.
            if (wait < lockout) wait = lockout; // la cuenta regresiva nunca baja de la base fija
        }
        LockedUntilUtc = nowUtc + wait;
        // After a lock expires the user gets a full new set of attempts. ConsecutiveLockouts
        // survives, so the next lock lasts longer.
        FailedAttempts = 0;
        ConsecutiveLockouts++;
        return true;
    }

    /// <summary>El usuario entró correctamente: se olvidan los intentos fallidos y el bloqueo.</summary>
    public void RegisterSuccessfulLogin(DateTime nowUtc)
    {
        FailedAttempts = 0;
        ConsecutiveLockouts = 0;
        LockedUntilUtc = null;
        LastLoginUtc = nowUtc;
    }

    /// <summary>Reinicia el contador de intentos y levanta el bloqueo.</summary>
    public void Unlock()
    {
        FailedAttempts = 0;
        ConsecutiveLockouts = 0;
        LockedUntilUtc = null;
    }
}
