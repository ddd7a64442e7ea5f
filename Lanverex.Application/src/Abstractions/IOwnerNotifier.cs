namespace Lanverex.Application.Abstractions;

/// <summary>
/// Tells the business owner.
/// </summary>
public interface IOwnerNotifier
{
	/// <summary>
	/// Delivers to each channel that is switched on and reports which were used and which failed.
	/// </summary>
	Task<(bool Email, bool WhatsApp, List<string> Failed)> NotifyAsync( string subject, string text, CancellationToken ct );
}
