using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Dialog shown to the host when an attendance entry still has no
/// clock-out: the forgotten session is closed after the team's
/// 8-hour workday (or now, whichever comes first), with the host
/// picking the exact day. Dates and times are entered in the
/// salon's business time zone.
/// </summary>
public partial class CloseAttendanceDialog : ComponentBase
{
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public AttendanceEntryDto Entry { get; set; } = null!;

    [Inject] private IAttendanceClient Attendance { get; set; } = null!;

    private DateTime? _date;
    private TimeSpan? _time;
    private string? _error;
    private bool _busy;

    protected override void OnInitialized()
    {
        // Pre-fill where the workday has most likely ended: one
        // 8-hour workday after the clock-in (clocked in mid-shift,
        // everyone leaves eight hours later), but never past now or
        // past the end of the day the session started on (a session
        // left open overnight defaults to the end of its day).
        var inBiz = BusinessTime.ToBusinessTime(Entry.InUtc);
        _date = inBiz.Date;
        var candidate = inBiz.AddHours(8);
        // Example: a clock-in at 18:30 plus 8 hours gives 02:30 the next day, so the time falls
        // back to 23:59 on the clock-in day.
        if (candidate.Date != inBiz.Date)
        {
            candidate = inBiz.Date.AddHours(23).AddMinutes(59);
        }
        if (candidate > DateTime.Now) candidate = DateTime.Now;
        // Seconds are dropped, so the pre-filled time is a whole minute.
        _time = new TimeSpan(candidate.Hour, candidate.Minute, 0);
    }

    private async Task SaveAsync()
    {
        // While busy, the Save button is disabled, which blocks a second submit during the
        // request.
        _busy = true;
        _error = null;
        try
        {
            // Combine day + time into the entered (business) time,
            // sent as an Unspecified-kind time.
            var ts = DateTime.SpecifyKind(_date!.Value.Date + _time!.Value,
                DateTimeKind.Unspecified);
            var closed = await Attendance.CloseAttendanceAsync(Entry.Id,
                new CloseAttendanceRequest(ts));
            // The dialog closes only after the close succeeded, and it hands the updated entry to
            // the caller.
            MudDialog.Close(DialogResult.Ok(closed));
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
        finally
        {
            // Any other exception still leaves through here, which re-enables the button.
            _busy = false;
        }
    }
}
