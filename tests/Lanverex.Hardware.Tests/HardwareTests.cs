/*
 * Tests the hardware layer: ESC/POS rendering and wrapping, the on-disk print queue with retry,
 * weight parsing from serial scale frames, joining scale sale parts into tickets, and fiscal
 * printer number checks. The wire-level classes at the bottom answer in place of real devices.
 * HkaLink frames each S1 reply it is given in order and acknowledges everything else.
 * AnsweringChannel raises its reply only for the exact command.
 */
using System.Text;
using Lanverex.Contracts;
using Lanverex.Hardware.Fiscal;
using Lanverex.Hardware.Scales;

namespace Lanverex.Hardware.Tests;

public class HardwareTests
{
    /// <summary>
    /// One centred bold text line followed by a cut; the render and queue tests share it.
    /// </summary>
    private static readonly PrintDocumentDto Ticket = new("Venta 1",
    [
        new(PrintLineKind.Text, "Café", PrintAlign.Center, Bold: true),
        new(PrintLineKind.Cut),
    ]);

    [Fact]
    public void EscPos_renders_code_page_drawer_kick_styled_text_and_cut()
    {
        // Code page 16 and a drawer pulse are both requested, so both appear right after the
        // reset.
        var bytes = EscPos.Render(Ticket, new DeviceSettings { CodePage = 16, CashDrawer = true }, includeDrawerPulse: true);

        byte[] expected =
        [
            0x1B, (byte)'@', 0x1B, 0x74, 16,                  // reset, table WPC1252
            0x1B, (byte)'p', 0x00, 0x19, 0xFA,                // drawer kick
            0x1B, 0x61, 1, 0x1B, 0x45, 1, 0x1D, 0x21, 0x00,   // centred, bold, normal size
            (byte)'C', (byte)'a', (byte)'f', 0xE9, 0x0A,      // "Café" in CP1252
            0x1D, 0x21, 0x00, 0x1B, 0x45, 0x00, 0x1B, 0x61, 0x00,
            0x1B, 0x64, 0x03, 0x1D, 0x56, 0x42, 0x00,         // feed and partial cut
        ];
        Assert.Equal(expected, bytes);
    }

    [Fact]
    public void EscPos_wrap_continues_a_word_longer_than_the_line_on_the_next_lines()
    {
        // Width 12: "CUFE" fits on its own line, then the 26-character word is split into 12, 12
        // and 2 characters.
        var lines = EscPos.Wrap("CUFE 0123456789abcdef0123456789", 12).ToList();

        Assert.Equal(["CUFE", "0123456789ab", "cdef01234567", "89"], lines);
    }

    [Fact]
    public async Task Print_queue_keeps_a_job_the_printer_refused_and_prints_it_on_retry()
    {
        // A temporary directory holds the settings, the queue and the simulated output.
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var devices = new PosDevices(dir);
        // A serial port that does not exist, so printing fails.
        await devices.SaveSettingsAsync(new DeviceSettings { Connection = PrinterConnection.Serial, SerialPort = "/dev/lanverex-no-port", CashDrawer = false });

        // The failed job stays queued with one attempt and an error message.
        var failed = await devices.PrintAsync(Ticket);
        var job = Assert.Single(devices.PendingJobs);
        Assert.False(failed.Success);
        Assert.Equal((1, true), (job.Attempts, job.LastError is { Length: > 0 }));

        // Switches to the simulated printer and retries what is queued.
        await devices.SaveSettingsAsync(devices.Settings with { Connection = PrinterConnection.Simulated });
        await devices.RetryPendingAsync();

        Assert.Empty(devices.PendingJobs);
        // The simulated printer writes each job as a .bin file under devices/simulated.
        var printed = Assert.Single(Directory.GetFiles(Path.Combine(dir, "devices", "simulated"), "*.bin"));
        // CashDrawer is false, so the stored bytes match a render without the drawer pulse.
        Assert.Equal(EscPos.Render(Ticket, devices.Settings, false), File.ReadAllBytes(printed));
    }

    [Theory]
    [InlineData("ST,GS,+001.250kg\r\n", 1.250, true)]
    [InlineData("US,GS,+000.500kg\r\n", 0.500, false)]
    [InlineData("\u000201250\r", 1.250, true)]
    public async Task Serial_scale_reads_the_weight_from_the_frame_the_scale_answers(string frame, double kg, bool stable)
    {
        var store = new PeripheralSettingsStore(Directory.CreateTempSubdirectory().FullName);
        await store.SaveAsync(new PeripheralSettings
        {
            Scale = ScaleConnection.Serial, ScalePort = "COM9", ScaleCommandKind = ScaleCommandKind.Text,
            ScaleCommand = "W", ScaleLineEnding = ScaleLineEnding.Cr, ScaleDecimals = 3,
        });
        // Answers only "W\r", the command W followed by the Cr ending configured above.
        var channel = new AnsweringChannel("W\r", frame);
        // The factory ignores the port and always returns this channel.
        using var scale = new SerialScale(store, _ => channel);

        var reading = await scale.ReadAsync();

        Assert.Equal((true, (decimal)kg, stable), (reading.Success, reading.WeightKg, reading.Stable));
    }

    [Fact]
    public void Scale_journal_joins_an_undated_sale_whose_parts_arrive_across_a_minute_boundary()
    {
        // A journal file that joins parts arriving within 10 minutes of each other.
        var journal = new ScaleTicketJournal(Path.Combine(Directory.CreateTempSubdirectory().FullName, "tickets.jsonl"), TimeSpan.FromMinutes(10));
        var at = new DateTime(2026, 12, 15, 10, 41, 58);
        // Part 0 of sale 000123 at 10:41:58 is not marked last; part 1, marked last, arrives at
        // 10:42:03, in the next minute.
        journal.Add(new ScaleSalePart("000123", 0, false, null, 2500m, [new(1, "000042", 420m, 1500, 3571, false)], "p0", at));
        journal.Add(new ScaleSalePart("000123", 1, true, null, 2500m, [new(1, "000043", 500m, 1000, 2000, false)], "p1", at.AddSeconds(5)));

        // Read 7 seconds after the first part, the two parts come back as one complete ticket.
        var ticket = Assert.Single(journal.Ready(at.AddSeconds(7)));

        // The sale time of 10:42:00 is the minute of the later part.
        Assert.Equal((true, 2, new DateTime(2026, 12, 15, 10, 42, 0)), (ticket.Complete, ticket.Items.Count, ticket.SaleTime));
    }

    [Fact]
    public async Task Hka_debit_note_that_moves_the_debit_counter_is_issued_even_when_it_reaches_the_last_invoice_number()
    {
        // First S1 reply: last invoice 6 and last debit note 5. Second: both at 6, so the note
        // moved the debit counter to match the last invoice number.
        var link = new HkaLink(S1("00000006", "00000005"), S1("00000006", "00000006"));
        var printer = new HkaFiscalPrinter(() => link);
        var note = new FiscalDocumentDto(Guid.NewGuid(), FiscalDocumentKind.DebitNote, "J123456784", "Cliente", null,
            [new FiscalLineDto("Recargo", 1m, 10m, FiscalTaxSlot.Rate1)], [new FiscalPaymentDto("Efectivo", 1, 10m)], 10m);

        var result = await printer.PrintAsync(note);

        Assert.Equal((true, "6"), (result.Success, result.Number));
    }

    /// <summary>An S1 reply of 114 characters with the last invoice and the last debit note.</summary>
    private static string S1(string invoice, string debit) => ("S1" + new string('0', 19) + invoice + "00000" + debit).PadRight(114, '0');

    /// <summary>An HKA printer on the wire: ready, acknowledges every command and answers S1 with each reply in turn.</summary>
    private sealed class HkaLink(params string[] s1) : IFiscalLink
    {
        /// <summary>
        /// The S1 replies, handed out in the order given.
        /// </summary>
        private readonly Queue<string> _s1 = new(s1);
        /// <summary>
        /// Bytes waiting to be read by the printer code.
        /// </summary>
        private readonly Queue<byte> _out = new();
        public void Write(byte[] data)
        {
            // ENQ gets a status reply and an S1 frame gets the next queued reply; any other write
            // is acknowledged.
            if (data is [HkaProtocol.Enq]) Reply([0x00, 0x40]);
            else if (data.AsSpan().SequenceEqual(HkaProtocol.Frame("S1"))) Reply(Encoding.ASCII.GetBytes(_s1.Dequeue()));
            else _out.Enqueue(HkaProtocol.Ack);
        }
        private void Reply(byte[] body)
        {
            // Frames the body as STX, body, ETX and then its LRC.
            foreach (var b in new[] { HkaProtocol.Stx }.Concat(body).Append(HkaProtocol.Etx).Append(HkaProtocol.Lrc(body))) _out.Enqueue(b);
        }
        /// <summary>
        /// Returns -1 when nothing is queued, as a read that timed out would.
        /// </summary>
        public int ReadByte(int timeoutMs) => _out.TryDequeue(out var b) ? b : -1;
        public void Dispose() { }
    }

    /// <summary>A scale on the wire: answers <paramref name="command"/> with <paramref name="reply"/>.</summary>
    private sealed class AnsweringChannel(string command, string reply) : IScaleChannel
    {
        public event Action<byte[]>? Received;
        public void Write(byte[] data)
        {
            // Raises Received only when the written bytes match the command exactly.
            if (Encoding.ASCII.GetString(data) == command) Received?.Invoke(Encoding.Latin1.GetBytes(reply));
        }
        public void Dispose() { }
    }
}
