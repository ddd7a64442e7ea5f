/*
 * Each key is a lowercase area, a dot and an event, so keys of one area (setup, auth, users,
 * roles, backup, system, data, training) share a prefix.
 */
namespace Lanverex.Domain.Auditing;

/// <summary>Action keys written to the audit log.</summary>
public static class AuditActions
{
    public const string SetupCompleted = "setup.completed";
    /// <summary>
    /// The success key is plain auth.login, while the failure adds a suffix: auth.login_failed.
    /// </summary>
    public const string LoginSucceeded = "auth.login";
    public const string LoginFailed = "auth.login_failed";
    public const string UserLocked = "auth.user_locked";
    public const string SupervisorAuthorized = "auth.supervisor_authorized";
    public const string SupervisorDenied = "auth.supervisor_denied";
    public const string UserCreated = "users.created";
    public const string UserUpdated = "users.updated";
    public const string RoleCreated = "roles.created";
    public const string RoleUpdated = "roles.updated";
    public const string BackupCompleted = "backup.completed";
    public const string BackupFailed = "backup.failed";
    public const string UserUnlocked = "auth.user_unlocked";
    public const string UserPinChanged = "users.pin_changed";
    /// <summary>
    /// This key stops at backup.location, naming no verb after the area.
    /// </summary>
    public const string BackupLocationChanged = "backup.location";
    public const string DiagnosticsExported = "system.diagnostics_exported";
    public const string DataReset = "data.reset";
    /// <summary>
    /// Denied variants keep their area and append _denied to the event, as data.reset_denied and
    /// training.end_denied show.
    /// </summary>
    public const string DataResetDenied = "data.reset_denied";
    public const string TrainingStarted = "training.started";
    public const string TrainingEnded = "training.ended";
    public const string TrainingEndDenied = "training.end_denied";
}
