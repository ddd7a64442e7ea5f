using System.Text.Json;
using Microsoft.Extensions.Options;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Infrastructure;
using Lanverex.Infrastructure.Backup;
using Lanverex.Infrastructure.Persistence;
using Lanverex.Licensing;
using Lanverex.Server.Licensing;

namespace Lanverex.Server.Monitoring;

/// <summary>
/// One read-only audit of the installation, every half hour: are automatic backups
/// running, has a backup actually been tested by restoring it, is the audit log chain
/// intact, did the server accumulate errors. Alerts are emailed once when they appear;
/// each change is pushed to the panel with an immediate heartbeat.
/// </summary>
public sealed class HealthMonitor : BackgroundService
{
	
	
  private IServiceScopeFactory scopes;
  private IBackupLocation location;
  private CloudBackupService cloud;
  private LicenseService licenses;
  private TerminalAdmission terminals;
  private ErrorTelemetrySink errors;
  private InstallationTelemetry telemetry;
  private DatabaseEncryptionState encryption;
  private IOptions<LanverexOptions> options;
  private TimeProvider time;
  private ILogger<HealthMonitor> logger;
	
	
  /// <summary>Errors in the last 24 hours from which an alert is raised.</summary>
  public const int ManyErrors = 20;

  private readonly SemaphoreSlim _gate;
	
	
  public HealthMonitor(
    IServiceScopeFactory scopes,
    IBackupLocation location,
    CloudBackupService cloud,
    LicenseService licenses,
    TerminalAdmission terminals,
    ErrorTelemetrySink errors,
    InstallationTelemetry telemetry,
    DatabaseEncryptionState encryption,
    IOptions<LanverexOptions> options,
    TimeProvider time,
    ILogger<HealthMonitor> logger)
  {
	this.scopes = scopes;
	this.location = location;
	this.cloud = cloud;
	this.licenses = licenses;
	this.terminals = terminals;
	this.errors = errors;
	this.telemetry = telemetry;
	this.encryption = encryption;
	this.options = options;
	this.time = time;
	this.logger = logger;
	_gate = new SemaphoreSlim(1, 1);
	
  }

	
	
  /// <summary>Where the history of alerts lives, next to the other data files.</summary>
  private string StateFile
  {
	get
	{
	  return Path.Combine(options.Value.ResolveDataDirectory(), "health.json");
	}
  }

	
	
  protected override async Task ExecuteAsync(CancellationToken stoppingToken)
  {
	/* Let the heartbeat, the restore and the network settle before first judging:
	   the check should not see transient errors from the seconds around startup. */
	try
	{
	  await Task.Delay(TimeSpan.FromMinutes(1), time, stoppingToken);
	}
	catch (OperationCanceledException)
	{
	  // Stopping during the startup delay exits without ever checking.
	  return;
	}
	while (!stoppingToken.IsCancellationRequested)
	{
	  try
	  {
		await CheckAsync(stoppingToken);
	  }
	  catch (Exception cause) when (cause is not OperationCanceledException)
	  {
		logger.LogWarning(cause, "No se pudo revisar la salud de la instalación.");
	  }
	  try
	  {
		await Task.Delay(TimeSpan.FromMinutes(30), time, stoppingToken);
	  }
	  catch (OperationCanceledException)
	  {
		break;
	  }
	}
  }

  /// <summary>
  /// Runs the backup restore test when it is due and seals the audit chain, then
  /// evaluates the alerts, notifies the owner and updates what the panel is sent.
  /// </summary>
  public async Task CheckAsync(CancellationToken ct)
  {
	// The scheduled check and the manual restore test both change the single cached state, so they
	// run one at a time.
	await _gate.WaitAsync(ct);
	bool changed;
	try
	{
	  HealthState state = Load();
	  var now = time.GetUtcNow().UtcDateTime;
	  // Set only once and persisted. It is reset only if the state file is lost or unreadable.
	  if (state.FirstSeenUtc == null)
	  {
		state.FirstSeenUtc = now;
	  }

	  /* The restore test every few days; the audit chain is sealed on every check. */
	  int days = options.Value.Backup.RestoreTestDays;
	  FileInfo? latest = LatestLocalBackup();
	  // RestoreTestDays of zero or less turns the scheduled test off. With 3 days, a backup tested
	  // at noon Monday is tested again at the first check after noon Thursday.
	  if (days > 0 &&
	      latest != null &&
	      (state.LastRestoreTest is not { } tested ||
	       tested.TestedUtc < now.AddDays(-days)))
	  {
		state.LastRestoreTest = await TestAsync(latest, ct);
	  }
	  await AuditChainAsync(state, now, ct);

	  /* Alerts keep their original timestamps. */
	  List<(string Code, string Message)> active = Evaluate(state, latest, now);
	  changed = Merge(state, active, now);

	  /* Email to the owner: once when an alert appears, and after the configured
		 hour the day's summary. */
	  await NotifyAsync(state, now, ct);
	  Save(state);
	  telemetry.Report = Report(state, latest);
	}
	finally
	{
	  _gate.Release();
	}

	// This runs after the gate is released and with no token, so the sync neither holds up other
	// checks nor is cancelled along with this one.
	if (changed)
	{
	  /* A heartbeat now, not in half an hour: the panel should show it immediately. */
	  _ = Task.Run(() => licenses.SyncAsync(terminals.ActiveCount, CancellationToken.None),
		CancellationToken.None);
	}
  }

  /// <summary>What the panel and the dashboard show.</summary>
  public SystemHealthDto Get()
  {
	HealthState state = Load();
	FileInfo? latest = LatestLocalBackup();
	CloudBackupStatusDto cloud = this.cloud.Status();
	(int
		 total,
	IReadOnlyList<Lanverex.Licensing.ErrorSample>
		 recent) = errors.Snapshot(time.GetUtcNow().UtcDateTime, 10);
	return new SystemHealthDto(state.Alerts
	  .Select(a => new HealthAlertDto(a.Code, a.Message, a.SinceUtc, a.NotifiedUtc is { } n && n > DateTime.MinValue))
	  .ToList(),
	  latest?.LastWriteTimeUtc,
	  cloud.LastUploadUtc,
	  cloud.LastStatus,
	  licenses.PanelConfigured,
	  state.LastRestoreTest,
	  options.Value.Backup.RestoreTestDays,
	  ErrorsLast24h: total,
	  LastErrors: recent.Select(e => new ErrorSampleDto(e.OccurredUtc, e.Source, e.Message)).ToList(),
	  Encryption: encryption.Current);
  }

  /// <summary>Runs the test now rather than waiting for the scheduled one.</summary>
  public async Task<SystemHealthDto> RunRestoreTestAsync(CancellationToken ct)
  {
	FileInfo? latest = LatestLocalBackup() ?? throw AppException.Conflict(
	  "backup.none", "Aún no hay respaldos para probar. Haga uno primero.");
	await _gate.WaitAsync(ct);
	try
	{
	  HealthState state = Load();
	  state.LastRestoreTest = await TestAsync(latest, ct);
	  Save(state);
	}
	finally
	{
	  _gate.Release();
	}
	// The gate is released first because SemaphoreSlim is not reentrant and CheckAsync takes it
	// again. The fresh test date keeps CheckAsync from running a second test.
	await CheckAsync(ct);
	return Get();
  }

  private async Task<RestoreTestDto> TestAsync(FileInfo file, CancellationToken ct)
  {
	/* Its own scope: the check should not share a database context with anything
	   else in the host. */
	using var scope = scopes.CreateScope();
	RestoreTestResult result = await scope.ServiceProvider.GetRequiredService<IBackupService>()
	  .VerifyAsync(file.FullName, ct);
	if (!result.Success)
	{
	  logger.LogWarning("La prueba de restauración de {File} falló: {Error}", result.File, result.Error);
	}
	// TestedUtc is taken after verification, so it marks when the test finished. A duration of
	// 12.345 s is stored as 12.3.
	return new RestoreTestDto(
	  time.GetUtcNow().UtcDateTime,
	  result.Success,
	  result.File,
	  result.Tables,
	  result.Sales,
	  result.Products,
	  result.LastMigration,
	  Math.Round(result.Duration.TotalSeconds, 1),
	  result.Error);
  }

  /// <summary>
  /// Seals anything new in the audit log and, once a day, follows the chain from the
  /// start checking that nothing was rewritten after the fact.
  /// </summary>
  private async Task AuditChainAsync(HealthState state, DateTime now, CancellationToken ct)
  {
	try
	{
	  using var scope = scopes.CreateScope();
	  var chain = scope.ServiceProvider.GetRequiredService<AuditChain>();
	  await chain.SealAsync(ct);
	  // Sealing runs on every check, but the full walk runs at most once a day. If VerifyAsync
	  // throws, LastAuditCheckUtc is not updated, so the walk is retried on the next check.
	  if (state.LastAuditCheckUtc is { } last && now - last < TimeSpan.FromDays(1))
	  {
		return;
	  }
	  AuditChainCheck result = await chain.VerifyAsync(ct);
	  state.LastAuditCheckUtc = now;
	  // A chain that verifies intact sets this back to null, which clears the audit.tampered
	  // alert.
	  state.AuditBrokenAt = result.BrokenAt;
	  if (result.BrokenAt is { } seq)
	  {
		logger.LogError("La cadena de la bitácora se rompe en el registro {Seq} de {Checked} revisados.", seq, result.Checked);
	  }
	}
	catch (Exception cause) when (cause is not OperationCanceledException)
	{
	  logger.LogWarning(cause, "No se pudo sellar o revisar la bitácora.");
	}
  }

  private List<(string Code, string Message)> Evaluate(HealthState state, FileInfo? latest, DateTime now)
  {
	var active = new List<(string Code, string Message)>();

	/* Right after a reinstall there are no backups yet and that is not an emergency. */
	TimeSpan age = now - state.FirstSeenUtc!.Value;
	if (options.Value.Backup.Enabled)
	{
	  if (latest == null && age > LocalBackupLimit)
	  {
		active.Add(("backup.local_missing",
		  "No hay respaldos locales. Revise Configuración › Respaldo y actualizaciones."));
	  }
	  else if (latest != null && now - latest.LastWriteTimeUtc > LocalBackupLimit)
	  {
		active.Add(("backup.local_late",
		  $"El último respaldo local es del {latest.LastWriteTimeUtc.ToLocalTime():dd/MM/yyyy HH:mm}: "
		  + "lleva más de un día sin respaldar."));
	  }
	}

	if (licenses.PanelConfigured)
	{
	  CloudBackupStatusDto cloud = this.cloud.Status();
	  // A status starting with "Falló" takes precedence, so a failed upload never also reports as
	  // late.
	  if (cloud.LastStatus?.StartsWith("Falló", StringComparison.OrdinalIgnoreCase) == true)
	  {
		active.Add(("backup.cloud_failed",
		  "No se pudo subir el respaldo a la nube: " + cloud.LastStatus));
	  }
	  else if ((cloud.LastUploadUtc is { } up ? now - up : age) > CloudBackupLimit &&
	           cloud.Available)
	  {
		active.Add(("backup.cloud_late",
		  "El respaldo en la nube lleva más de 30 horas sin subirse. "
		  + "Revise la conexión a Internet."));
	  }
	}

	if (state.AuditBrokenAt is { } broken)
	{
	  /* Not a technical symptom: evidence that the file was edited outside the program. */
	  active.Add(("audit.tampered",
		$"La bitácora fue alterada por fuera del programa: la cadena de sellos se rompe "
		+ $"en el registro {broken:N0}. Avise a soporte."));
	}

	if (state.LastRestoreTest is { Success: false } failed)
	{
	  active.Add(("backup.restore_test",
		"La prueba de restauración del respaldo " + failed.File + " falló: " + failed.Error));
	}

	// Only the 24-hour total is used here; the samples are discarded.
	int recent = errors.Snapshot(now, take: 5).total;
	if (recent >= ManyErrors)
	{
	  active.Add(("server.errors",
		$"El servidor registró {recent} errores en las últimas 24 horas. "
		+ "Soporte puede revisarlos en el panel."));
	}

	return active;
  }

  /// <summary>
  /// Keeps the original timestamp for alerts
  /// that were already being reported.
  /// </summary>
  private static bool Merge(
	HealthState state,
	List<(string Code, string Message)> active,
	DateTime now)
  {
	string before = string.Join(',', state.Alerts.Select(a => a.Code).Order());
	// An alert that clears is dropped entirely, so if it comes back it gets a new SinceUtc and a
	// null NotifiedUtc, and the owner is emailed again.
	state.Alerts.RemoveAll(a => active.All(x => x.Code != a.Code));
	foreach ((string code, string message) in active)
	{
	  AlertState? existing = state.Alerts.FirstOrDefault(a => a.Code == code);
	  if (existing != null)
	  {
		existing.Message = message;
	  }
	  else
	  {
		state.Alerts.Add(
		  new AlertState { Code = code, Message = message, SinceUtc = now });
	  }
	}
	// Only the set of codes is compared, so a changed message alone returns false and triggers no
	// immediate heartbeat.
	return before != string.Join(',', state.Alerts.Select(a => a.Code).Order());
  }

  private async Task NotifyAsync(HealthState state, DateTime now, CancellationToken ct)
  {
	using IServiceScope scope = scopes.CreateScope();
	OwnerAlertService owner = scope.ServiceProvider.GetRequiredService<OwnerAlertService>();
	foreach (AlertState alert in state.Alerts.Where(a => a.NotifiedUtc == null))
	{
	  (bool email,
		 bool webhook,
		 List<string
		   > _) = await owner.NotifyAsync("Alerta de su punto de venta",
		   alert.Message,
		   ct);
	  // A failed send stores DateTime.MinValue rather than null, so the loop above never retries
	  // it while the alert stays active; Get reports it as not notified because only values after
	  // MinValue count.
	  alert.NotifiedUtc = email || webhook ? now : DateTime.MinValue;
	}
	int? hour = await owner.DailySummaryHourAsync(ct);
	if (hour is { } h)
	{
	  DateTimeOffset local = time.GetLocalNow();
	  var today = DateOnly.FromDateTime(local.DateTime);
	  // The summary is sent once per local day, at the first check at or after the hour. With 21,
	  // that can be up to half an hour past 21:00, or later if the service was down.
	  if (local.Hour >= h && state.LastSummaryDay != today)
	  {
		string body = await owner.DailySummaryAsync(today, ct);
		// The send result is ignored: the day is marked as done even if nothing went out.
		await owner.NotifyAsync($"Resumen del día {today:dd/MM/yyyy}", body, ct);
		state.LastSummaryDay = today;
	  }
	}
  }

  /// <summary>What goes to the panel with the heartbeat.</summary>
  private HealthReport Report(HealthState state, FileInfo? latest)
  {
	(int
		 total,
	IReadOnlyList<Lanverex.Licensing.ErrorSample>
		 recent) = errors.Snapshot(time.GetUtcNow().UtcDateTime);
	return new HealthReport(total,
	  recent,
	  latest?.LastWriteTimeUtc,
	  state.LastRestoreTest?.TestedUtc,
	  state.LastRestoreTest?.Success,
	  state.Alerts
		.Select(a => new Lanverex.Licensing.HealthAlert(a.Code, a.Message, a.SinceUtc))
		.ToList());
  }

  private FileInfo? LatestLocalBackup()
  {
	try
	{
	  var dir = new DirectoryInfo(location.PrimaryDirectory);
	  // The newest backup is chosen by write time. Any I/O or permission error counts as no
	  // backup, which can raise backup.local_missing.
	  return PgDumpBackupService.Files(dir.FullName).OrderByDescending(f => f.LastWriteTimeUtc)
		.FirstOrDefault();
	}
	catch (Exception cause) when (cause is IOException or UnauthorizedAccessException)
	{
	  return null;
	}
  }

  private HealthState? _state;

  private HealthState Load()
  {
	// The state is read from disk once per process; after that, every caller shares this instance.
	if (_state != null)
	{
	  return _state;
	}
	try
	{
	  _state = File.Exists(StateFile)
		? JsonSerializer.Deserialize<HealthState>(File.ReadAllText(StateFile), Json)
		: null;
	}
	catch (Exception cause) when (cause is IOException or JsonException)
	{
	  logger.LogWarning("No se pudo leer {File}: {Error}", StateFile, cause.Message);
	}
	// A missing, unreadable or null-valued file starts a fresh state. That resets FirstSeenUtc and
	// lets current alerts be emailed again.
	return _state ??= new HealthState();
  }

  private void Save(HealthState state)
  {
	try
	{
	  File.WriteAllText(StateFile, JsonSerializer.Serialize(state, Json));
	}
	catch (IOException cause)
	{
	  logger.LogWarning("No se pudo guardar {File}: {Error}", StateFile, cause.Message);
	}
  }

  /// <summary>What the monitor remembers between checks, kept in the state file.</summary>
  private sealed class HealthState
  {
	public List<AlertState> Alerts { get; set; } = [];
	public DateTime? FirstSeenUtc { get; set; }
	public RestoreTestDto? LastRestoreTest { get; set; }
	public DateOnly? LastSummaryDay { get; set; }
	public DateTime? LastAuditCheckUtc { get; set; }
	public long? AuditBrokenAt { get; set; }
  }

  private sealed class AlertState
  {
	public string Code { get; set; } = "";
	public string Message { get; set; } = "";
	public DateTime SinceUtc { get; set; }
	public DateTime? NotifiedUtc { get; set; }
  }

  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

  /// <summary>
  /// A day plus two hours of slack for a daily backup.
  /// </summary>
  public static readonly TimeSpan LocalBackupLimit = TimeSpan.FromHours(26);

  public static readonly TimeSpan CloudBackupLimit = TimeSpan.FromHours(30);
}
