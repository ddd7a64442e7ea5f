using System.Text.Json;

namespace Lanverex.Hardware.Scales;

/// <summary>
/// Diario append-only de las partes de ticket recibidas de la balanza.
/// Las partes de una venta ya guardada se retiran del diario.
/// </summary>
public sealed class ScaleTicketJournal
{
    private readonly string _path;
    private readonly TimeSpan _staleAfter;
    private readonly Lock _gate = new();
    private readonly List<ScaleSalePart> _parts = [];

    /// <param name="staleAfter">Una venta se considera incompleta pasado este tiempo sin la última parte.</param>
    public ScaleTicketJournal(string path, TimeSpan staleAfter)
    {
        _path = path;
        _staleAfter = staleAfter;
        // Create the folder up front so the append in Add and the temp-file rewrite in Ack do not
        // fail on a missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (!File.Exists(path)) return;

        // Only one JSON part per line is read. Lines that do not parse are skipped, such as a
        // half-written last line after a crash. A null result is dropped.
        foreach (var line in File.ReadAllLines(path))
        {
            try
            {
                var part = JsonSerializer.Deserialize(line, ScaleHostJson.Default.ScaleSalePart);
                if (part is not null) _parts.Add(part);
            }
            catch (JsonException) { }
        }
    }

    public int PendingParts
    {
        get { lock (_gate) return _parts.Count; }
    }

    public void Add(ScaleSalePart part)
    {
        lock (_gate)
        {
            _parts.Add(part);
            using var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read);
            using var writer = new StreamWriter(stream);
            writer.WriteLine(JsonSerializer.Serialize(part, ScaleHostJson.Default.ScaleSalePart));
            writer.Flush();
            // Flush to disk so an added part survives a crash.
            stream.Flush(true);
        }
    }

    /// <summary>Partes → ventas completas; lo demás se queda a la espera.</summary>
    public IReadOnlyList<ScaleTicketData> Ready(DateTime now)
    {
        lock (_gate)
        {
            var tickets = new List<ScaleTicketData>();
            foreach (var group in _parts.GroupBy(ScaleTicketAssembler.KeyOf))
            {
                // Stale once the newest part is at least staleAfter old. With staleAfter = 2 min
                // and the last part at 10:00, the group is stale from 10:02.
                var stale = now - group.Max(p => p.ReceivedAt) >= _staleAfter;
                if (ScaleTicketAssembler.TryAssemble(group, stale) is { } ticket) tickets.Add(ticket);
            }
            return tickets;
        }
    }

    /// <summary>La venta ya se ha guardado: se retiran sus partes.</summary>
    public void Ack(string key)
    {
        lock (_gate)
        {
            // If no part matched, the file is left untouched.
            if (_parts.RemoveAll(p => ScaleTicketAssembler.KeyOf(p) == key) == 0) return;
            // Write a temp file and then replace the journal, so a crash leaves either the old
            // file or the new one whole.
            var temp = _path + ".tmp";
            File.WriteAllLines(temp, _parts.Select(p => JsonSerializer.Serialize(p, ScaleHostJson.Default.ScaleSalePart)));
            File.Move(temp, _path, overwrite: true);
        }
    }
}
