using System;
using System.Collections.Generic;
using System.Linq;
using Lanverex.Licensing;
using Serilog.Core;
using Serilog.Events;

namespace Lanverex.Server.Monitoring;

/// <summary>
/// Counts errors as they happen. The panel wants the daily count and the last
/// few, and the health detail wants to know it is going wrong without opening
/// a file the owner would have to send. A queue, not a file: this runs on every
/// error and a disk read would be slower than the error itself.
/// </summary>
public sealed class ErrorTelemetrySink : ILogEventSink
{
	
  /// <summary>The detail does not need more than this and it keeps the report small.</summary>
  private const int Keep = 20;

  /// <summary>Log write: no tiene costo. Solo anota cuándo falla el sistema.</summary>
  public void Emit(LogEvent logEvent)
  {
	// Only Error and Fatal are counted.
	if (logEvent.Level < LogEventLevel.Error)
	{
	  return;
	}
	// The property renders as a quoted string, so the quotes are trimmed.
	string source = logEvent.Properties.TryGetValue("SourceContext", out LogEventPropertyValue? value)
	  ? value.ToString().Trim('"')
	  : "Lanverex";
	string message = logEvent.Exception is { } cause
	  ? cause.GetType().Name + ": " + cause.Message
	  : logEvent.RenderMessage();
	var sample = new ErrorSample(logEvent.Timestamp.UtcDateTime, Shorten(source, 120), Shorten(message, 300));
	lock (_gate)
	{
	  _last.Enqueue(sample);
	  while (_last.Count > Keep)
	  {
		_last.Dequeue();
	  }
	  _times.Enqueue(sample.OccurredUtc);
	}
  }

  /// <summary>Errors in the last 24 hours and the most recent samples, newest first.</summary>
  public (int total,
	 IReadOnlyList<ErrorSample
	   > samples) Snapshot(DateTime nowUtc,
	   int
		 take = 5)
  {
	lock (_gate)
	{
	  // Pruning stops at the first entry inside the window, so it relies on arrival order matching
	  // time order. Between snapshots, this queue keeps growing.
	  while (_times.Count > 0 && _times.Peek() < nowUtc.AddHours(-24))
	  {
		_times.Dequeue();
	  }
	  // The queue enumerates oldest first, so it is reversed. The samples are not limited to the
	  // 24-hour window the count covers.
	  return (_times.Count, _last.Reverse().Take(take).ToList());
	}
  }

  private static string Shorten(string text, int max)
  {
	return
	  text.Length <= max
	  ? text
	  : text[..max];
  }

  private readonly Lock _gate =
	new();
  private readonly Queue<ErrorSample> _last = new();

  /// <summary>Only the timestamps are kept, to count the day without storing the history.</summary>
  private readonly Queue<DateTime> _times = new();
}

/// <summary>What the heartbeat tells the panel about this installation.</summary>
public sealed class InstallationTelemetry
{
	
  public HealthReport? Report { get; set; }
	
  /// <summary>
  /// Not a signature and not validated against anything from here: it helps
  /// support recognize a rebuilt installation.
  /// </summary>
  public string BinaryHash
  {
	get
	{
	  // Computed lazily and then reused; two concurrent first reads may both compute it, with the
	  // same result.
	  return _binaryHash ??= ComputeBinaryHash(AppContext.BaseDirectory);
	}
  }

  /// <summary>
  /// Sort by name and compare lowercased:
  /// the same hash on Linux and Windows.
  /// </summary>
  public static string ComputeBinaryHash(string directory)
  {
	using System.Security.Cryptography.IncrementalHash hash =
	  System.Security.Cryptography.IncrementalHash
		.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
	// Only Lanverex.*.dll files directly in the directory are included. Both the lowercased name
	// and the content are hashed, so a rename or a rebuild changes the result.
	foreach (string file in Directory.GetFiles(directory, "Lanverex.*.dll")
	  .Order(StringComparer.OrdinalIgnoreCase))
	{
	  hash.AppendData(System.Text.Encoding.UTF8.GetBytes(Path.GetFileName(file).ToLowerInvariant()));
	  hash.AppendData(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(file)));
	}
	return Convert.ToHexStringLower(hash.GetHashAndReset());
  }

  private string? _binaryHash;
}
