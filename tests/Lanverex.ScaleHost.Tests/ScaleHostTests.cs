/*
 * Feeds the host a recorded sale frame from a file and expects a ticket message that stays in the
 * pending journal until an ack carrying its key clears it. It also feeds the host malformed JSON
 * and expects an error reply and exit code 1.
 */
using System.Diagnostics;
using System.Text.Json;
using Lanverex.Hardware.Scales;

namespace Lanverex.ScaleHost.Tests;

/// <summary>Runs the built Lanverex.ScaleHost as the server does: arguments, JSON lines on stdin and stdout.</summary>
public class ScaleHostTests
{
    // HV record: ticket 000123, last part, total 1500; PLU 42 weighed, 3.571 kg at 420 = 1500; sold 10:30 15/12/26.
    private const string SaleFrame = "01HV000123T00F0" + "0000001500" + "0000000000000000"
        + "000042" + "0" + "0000001500" + "0000004200000" + "003571" + "000"
        + "000000000000000000000000000000000000000" + "0" + "1030151226";

    private static Process Start(params string[] args)
    {
        // All three streams are redirected, and arguments go through ArgumentList, so each one is
        // passed whole without quoting.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Lanverex.ScaleHost.dll"));
        foreach (var a in args) info.ArgumentList.Add(a);
        return Process.Start(info)!;
    }

    [Fact]
    public void Receive_turns_a_sale_frame_into_a_ticket_kept_in_the_journal_until_acked()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var frames = Path.Combine(dir, "frames.txt");
        File.WriteAllText(frames, SaleFrame + "\n");
        using var host = Start("receive", "--frames", frames, "--dir", dir);

        ScaleHostMessage? ticket = null;
        // Lines that are not a ticket message are skipped; reaching the end of output leaves
        // ticket null, which fails the next assertion.
        while (ticket is null && host.StandardOutput.ReadLine() is { } line)
            ticket = JsonSerializer.Deserialize(line, ScaleHostJson.Default.ScaleHostMessage) is { Kind: "ticket" } m ? m : null;

        Assert.NotNull(ticket);
        var data = ticket.TicketData!;
        Assert.Equal(("000123", new DateTime(2026, 12, 15, 10, 30, 0), 1500m, true), (data.Number, data.SaleTime, data.Total, data.Complete));
        Assert.Equal(("000042", 3.571m, 1500L), (data.Items[0].Plu, data.Items[0].WeightKg, data.Items[0].Amount));
        var journal = Path.Combine(dir, "tickets-pendientes.jsonl");
        Assert.Contains("000123", File.ReadAllText(journal));

        host.StandardInput.WriteLine(JsonSerializer.Serialize(new ScaleHostMessage { Kind = "ack", Key = ticket.Key }, ScaleHostJson.Default.ScaleHostMessage));
        // Closing standard input ends the host's input, after which it must exit with code 0
        // within ten seconds.
        host.StandardInput.Close();
        Assert.True(host.WaitForExit(10_000));
        Assert.Equal(0, host.ExitCode);
        // The ack removed the ticket, so the journal holds nothing but whitespace.
        Assert.Equal("", File.ReadAllText(journal).Trim());
    }

    [Fact]
    public void Send_answers_a_broken_request_as_a_data_error()
    {
        using var host = Start("send", "--dir", Directory.CreateTempSubdirectory().FullName);
        // The line is cut off mid-object, so it cannot be parsed as a send request.
        host.StandardInput.WriteLine("{\"ip\":\"127.0.0.1\", broken");
        host.StandardInput.Close();

        var reply = JsonSerializer.Deserialize(host.StandardOutput.ReadLine()!, ScaleHostJson.Default.ScaleSendReply)!;
        Assert.True(host.WaitForExit(10_000));
        Assert.Equal((false, "DATOS", 1), (reply.Ok, reply.Code, host.ExitCode));
    }
}
