using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Lanverex.UI.Pos;

/// <summary>
/// Choose the serial or IMEI numbers a <c>RequiresSerial</c> sale line leaves with — or, when
/// <see cref="Returning"/> is set, the ones a return takes back in. Two columns: the left side has the
/// serials still to be picked, the right side the ones already picked. The left side is searched as it is
/// typed; press <c>Enter</c> to move the single match over, click an entry to mark it, double-click it to move
/// it across, the arrows move the marked ones both ways.
/// <para>
/// Scanning a label submits the code with Enter (what a gun is set to send), the box is emptied and the gun
/// stays focused for the next code. A return may take back at most <see cref="Needed"/> serials and saves
/// itself once that many are in.
/// </para>
/// <para>
/// <b>Sale ⇄ return.</b> A return only takes serials out of <see cref="Available"/>, which is what is still to be
/// picked. <see cref="Initial"/> seeds the right side when a line already has serials.
/// </para>
/// </summary>
public partial class SerialsPicker
{
    /// <summary>One pickable serial, with an optional detail shown beside it (<see cref="Detail"/>).</summary>
    public sealed record Option(string Serial, string? Detail = null);

    [Parameter] public string? Subtitle { get; set; }

    /// <summary>
    /// The serials that may be picked. <c>null</c> until they are loaded — the column then shows placeholder
    /// bars.
    /// </summary>
    [Parameter] public IReadOnlyList<Option>? Available { get; set; }

    /// <summary>How many serials are still to be taken back; caps the right side when returning.</summary>
    [Parameter, EditorRequired] public int Needed { get; set; }

    /// <summary>The serials the line already leaves with, so a question asked twice starts where it was answered.</summary>
    [Parameter] public IReadOnlyList<string> Initial { get; set; } = [];

    /// <summary>True when the serials of a sale are being taken back in, rather than picked for one.</summary>
    [Parameter] public bool Returning { get; set; }

    /// <summary>True while they are being recorded, so a second click cannot save twice.</summary>
    [Parameter] public bool Busy { get; set; }

    /// <summary>The last error the caller reported.</summary>
    [Parameter] public string? Error { get; set; }

    /// <summary>The picked serials, in the order they were added.</summary>
    [Parameter, EditorRequired] public EventCallback<List<string>> OnSave { get; set; }

    [Parameter] public EventCallback OnClose { get; set; }

    private readonly List<string> _serials = [];
    private readonly HashSet<string> _leftMarked = [];
    private readonly HashSet<string> _rightMarked = [];
    private string _input = string.Empty;
    private string? _error;

    [Inject] private PosJs Js { get; set; } = null!;

    /// <summary>How many more may be picked: unlimited in a sale, what is left to take back in a return.</summary>
    private int Pending => Returning ? Math.Max(0, Needed - _serials.Count) : int.MaxValue;

    /// <summary>
    /// A return may also save an empty right side when the line started with serials.
    /// </summary>
    private bool CanSave => Returning ? _serials.Count > 0 || Initial.Count > 0 : _serials.Count > 0;

    private IEnumerable<Option> Filtered
    {
        get
        {
            var text = _input.Trim();

            // The left side never shows a serial that is already picked, and stays empty while
            // Available is null.
            return (Available ?? []).Where(s => !_serials.Contains(s.Serial)
                && (text.Length == 0
                    || s.Serial.Contains(text, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// Initial is copied once, so later changes to that parameter do not reach the lists.
    /// </summary>
    protected override void OnInitialized() => _serials.AddRange(Initial);

    protected override Task OnAfterRenderAsync(bool firstRender) => firstRender
        ? Js.FocusAsync("#serial-input")!
        : Task.CompletedTask;

    private static void Toggle(HashSet<string> marked, string serial)
    {
        if (!marked.Remove(serial))
            marked.Add(serial);
    }

    /// <summary>
    /// Moves serials over to the right, to the room the line has left — and says so when that was not all of
    /// them: the excess stays on the left rather than sliding in without grumbling.
    /// </summary>
    private void Add(IReadOnlyList<string> serials)
    {
        _error = null;

        // Pending never goes below zero, even when Initial already holds more serials than Needed.
        var room = Pending;
        var add = serials.Where(s => !_serials.Contains(s)).ToList();
        // In a sale the room is int.MaxValue, so nothing is held back. In a return with Needed 3,
        // two picked and four marked, one moves and three stay on the left, still marked.
        var fit = add.Take(room).ToList();

        if (fit.Count < add.Count)
            _error = TooMany(room);

        _serials.AddRange(fit);
        foreach (var serial in fit) _leftMarked.Remove(serial);

        _input = string.Empty;
    }

    private string TooMany(int room) => $"De esta venta solo quedan {Needed} por devolver.";

    private void Remove(IReadOnlyList<string> serials)
    {
        foreach (var serial in serials)
        {
            _serials.Remove(serial);
            _rightMarked.Remove(serial);
        }

        _error = null;
    }

    /// <summary>
    /// The marks are copied first, because Remove takes entries out of that same set while it walks
    /// them.
    /// </summary>
    private void RemoveMarked() => Remove([.. _rightMarked]);

    private async Task OnKey(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "Enter":
            case "NumpadEnter":
                var serial = _input.Trim().ToUpperInvariant();
                _error = null;

                // Enter on an empty box saves, so a second Enter finishes the dialog.
                if (serial.Length == 0)
                {
                    if (CanSave) await SaveAsync();
                    return;
                }

                // A code is a code — find it before anything else gets to stand in its way: it may be in the
                // list with detail the box has no use for, or filtered out of view by a word already typed. Not
                // whatever else is typed is what is meant by Enter; one serial left on screen is.
                var shown = Filtered.ToList();
                // An exact serial is looked up in the whole list, so a code hidden by the filter
                // is still found. It falls back to the only row on screen, and the stored value
                // keeps the list's own spelling.
                var match = Available?.FirstOrDefault(a => string.Equals(a.Serial, serial, StringComparison.OrdinalIgnoreCase))?.Serial
                    ?? (shown.Count == 1 ? shown[0].Serial : null);

                // Say why a code was not taken; a taken code empties the box so the next one can be scanned
                // without the clerk looking down.
                if (_serials.Contains(serial, StringComparer.OrdinalIgnoreCase))
                {
                    _error = $"La serie {serial} ya está en la lista.";
                    _input = string.Empty;
                }
                else if (Pending == 0)
                {
                    // This comes before the lookup, so a full return rejects even a valid code. A
                    // sale never gets here, since its room is unlimited.
                    _error = TooMany(0);
                }
                else if (match is null)
                {
                    _error = Returning
                        ? $"La serie {serial} no salió en esta venta o ya se devolvió."
                        : $"La serie {serial} no está disponible en el inventario de este producto.";
                }
                else
                {
                    // In a sale Pending never reaches zero, so only a return saves itself.
                    _serials.Add(match);
                    _input = string.Empty;

                    // A return saves itself once every unit still to come back is in.
                    if (Pending == 0) await SaveAsync();
                }

                return;
        }
    }

    /// <summary>
    /// The caller gets a copy, so later edits here do not change what it saved.
    /// </summary>
    private Task SaveAsync() => OnSave.InvokeAsync([.. _serials]);
}
