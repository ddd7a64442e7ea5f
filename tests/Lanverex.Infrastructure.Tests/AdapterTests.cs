/*
 * Tests the infrastructure adapters against real formats and local servers: spreadsheet round
 * trips, text drawn in generated PDFs, the fiscal simulator and two provider flows over HTTP
 * handlers that answer in place of the service, an SMTP exchange on a loopback socket, a
 * PostgreSQL backup restored into another database, and PIN hashing. Invoice builds the one fiscal
 * document the provider tests vary with `with`. PdfText reads the raw content streams so figures
 * can be searched as text. ReceiveOneAsync is a one-message SMTP server, and MarkedCipher prefixes
 * a mark where the backup would be encrypted.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ClosedXML.Excel;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Payroll;
using Lanverex.Contracts;
using Lanverex.Domain.Fiscal;
using Lanverex.Infrastructure.Backup;
using Lanverex.Infrastructure.Files;
using Lanverex.Infrastructure.Fiscal;
using Lanverex.Infrastructure.Messaging;
using Lanverex.Infrastructure.Payroll;
using Lanverex.Infrastructure.Security;
using Lanverex.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Npgsql;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Lanverex.Infrastructure.Tests;

/// <summary>The adapters of Lanverex.Infrastructure: sheets, PDFs, e-invoice simulator, SMTP, backup and PIN hashing.</summary>
public sealed class AdapterTests
{
    [Fact]
    public async Task A_product_sheet_exported_reads_back_and_a_row_with_a_bad_price_is_reported()
    {
        // Two rows go out, then row 3's price cell, the second product's, is overwritten with text
        // before the sheet is read back.
        var sheet = new ProductSpreadsheet();
        var bytes = sheet.Write([
            new ProductSheetRow(0, "P1", "Café molido", "Granos", "UND", null, "IVA19", 12500m, 8000m, true, "7701234", 3m),
            new ProductSheetRow(0, "P2", "Azúcar", null, "UND", null, null, 4000m, null, false, null, null)], excel: true);
        using (var book = new XLWorkbook(new MemoryStream(bytes)))
        {
            book.Worksheet(1).Cell(3, 8).Value = "cuatro mil";
            var edited = new MemoryStream();
            book.SaveAs(edited);
            bytes = edited.ToArray();
        }

        // The file name is given along with the stream.
        var rows = await sheet.ReadAsync(new MemoryStream(bytes), "productos.xlsx");

        Assert.Equal(2, rows.Count);
        Assert.Equal(("P1", "Café molido", 12500m, 8000m, true, "7701234", 3m),
            (rows[0].Code, rows[0].Name, rows[0].Price, rows[0].Cost, rows[0].TrackStock, rows[0].Barcodes, rows[0].Stock));
        Assert.Empty(rows[0].Problems!);
        // Each row keeps its sheet row number, and the bad price is reported on row 3.
        Assert.Equal(3, rows[1].Row);
        Assert.Contains("cuatro mil", Assert.Single(rows[1].Problems!));
    }

    [Fact]
    public void A_payslip_a_report_and_a_sale_ticket_pdf_carry_their_figures()
    {
        // The net pay of 1,366,560 is 1,423,500 in earnings less 56,940 deducted for health.
        var payslip = new PayslipPdfWriter().Render(new PayslipData("Tienda Uno", "900123456", "Calle 1", "Desprendible",
            "N-7", "Enero 2026", "Ana Pérez", "1020304050", "Cajera", 1423500m, 30, "Transferencia", "Pagado",
            [new PayrollConceptDto(1, "Salario", "", 30m, 1423500m, false), new PayrollConceptDto(100, "Salud", "", 0m, 56940m, true)],
            1423500m, 56940m, 1366560m, ""));
        // A report with a number column, whose values print with the culture's grouping.
        var report = new ReportExporter().Pdf(new ExportRequest(ExportFormat.Pdf, "Ventas del día",
            [new ExportColumn("Producto"), new ExportColumn("Total", ExportColumnKind.Number)],
            [["Café", "31337"], ["Azúcar", "4242"]]), "Tienda Uno", DateTime.Now);

        var payslipText = PdfText(payslip);
        Assert.Contains("Ana", payslipText);
        Assert.Contains(1366560m.ToString("N0", CountryFormat.Culture), payslipText);
        var reportText = PdfText(report);
        Assert.Contains("Ventas", reportText);
        Assert.Contains(31337m.ToString("#,##0.##", CountryFormat.Culture), reportText);
        // A sale ticket totalling 24,000, rendered 32 characters wide.
        var ticket = new TicketPdfRenderer().RenderPdf(SaleTicketLayout.Build(new SaleDto(Guid.NewGuid(), SaleType.Sale, "POS-1",
            DateTime.UtcNow, "Caja 1", "ANA", Guid.Empty, "CONSUMIDOR FINAL", "222222222222", 24000m, 0m, 24000m, 0m, 24000m, 0m,
            null, null!, null, true, [], []), [], [], "15/01/2026 10:30", false, false, false), 32);
        Assert.Contains(SaleTicketLayout.Money(24000m), PdfText(ticket));
    }

    [Fact]
    public async Task An_invoice_issued_through_the_simulator_gets_its_cufe_and_a_refused_buyer_is_rejected()
    {
        var provider = new SimulatorFiscalProvider();
        var credentials = new FiscalCredentials(FiscalEnvironment.Test, "", "", null, null);
        // Two accepted invoices with different numbers must get different CUFEs.
        var accepted = await provider.SubmitAsync(Invoice("SETP990000001", "1020304050"), credentials, default);
        var other = await provider.SubmitAsync(Invoice("SETP990000002", "1020304050"), credentials, default);
        // A buyer with RejectingDocument's id is rejected and gets no CUFE.
        var rejected = await provider.SubmitAsync(Invoice("SETP990000003", SimulatorFiscalProvider.RejectingDocument), credentials, default);

        Assert.Equal(FiscalOutcome.Accepted, accepted.Outcome);
        // The CUFE is 96 lowercase hex digits.
        Assert.Matches("^[0-9a-f]{96}$", accepted.Cufe);
        Assert.Contains(accepted.Cufe!, accepted.QrData);
        Assert.Equal("SIM-SETP990000001", accepted.ProviderReference);
        Assert.NotEqual(accepted.Cufe, other.Cufe);
        Assert.Equal((FiscalOutcome.Rejected, null), (rejected.Outcome, rejected.Cufe));
    }

    [Fact]
    public async Task A_taxxa_duplicate_of_an_accepted_invoice_with_a_tip_stays_accepted()
    {
        // The stub answers as the provider would for a resubmitted invoice.
        var provider = new TaxxaFiscalProvider(new TaxxaStub(), NullLogger<TaxxaFiscalProvider>.Instance);
        var credentials = new FiscalCredentials(FiscalEnvironment.Test, "caja@example.com", "clave", null, "http://taxxa.test/api2.djson");
        // A tip of 1,000 on top of the 11,900 total.
        var invoice = Invoice("SETP990000001", "1020304050") with { Totals = new FiscalTotals(10000m, 0m, 10000m, 1900m, 11900m, Tip: 1000m) };

        var result = await provider.SubmitAsync(invoice, credentials, default);

        Assert.Equal(FiscalOutcome.Accepted, result.Outcome);
    }

    /// <summary>Taxxa answering a resubmitted invoice: already registered, accepted, with the tip in its total.</summary>
    private sealed class TaxxaStub : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// false leaves the handler alive when a client is disposed, so each client shares this
        /// one.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, false);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var body = await request.Content!.ReadAsStringAsync(ct);
            // Routes by request body: a token request, a document add answered with error 6487,
            // and any other call answered with an accepted status whose QR total of 12,900
            // includes the tip.
            var json = body.Contains("fjTokenGenerate") ? """{"rerror":0,"jret":{"stoken":"t"}}"""
                : body.Contains("fjDocumentAdd") ? """{"rerror":6487}"""
                : """{"rerror":0,"jret":{"shash":"abc","wdocumentstatus":"O","sqr":"NumFac:SETP990000001\nValTolFac:12900.00"}}""";
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) };
        }
    }

    [Fact]
    public async Task A_taxxa_demo_invoice_taken_on_a_retry_reads_its_status_under_the_number_it_got()
    {
        var invoice = Invoice("SETP990000001", "1020304050");
        // The number this stub treats as taken is the demo test-set number for attempt 0.
        var taken = TaxxaDemoFiscalProvider.TestSetNumber(invoice.Number, invoice.IssuedLocal, 0).ToString();
        var provider = new TaxxaDemoFiscalProvider(new TaxxaFiscalProvider(new TaxxaDemoStub(taken), NullLogger<TaxxaFiscalProvider>.Instance),
            new TaxxaDemoOptions { Username = "demo@example.com", Password = "clave" });
        var credentials = new FiscalCredentials(FiscalEnvironment.Test, "", "", null, null);

        var sent = await provider.SubmitAsync(invoice, credentials, default);
        // The status is read under the reference the send returned, not under the taken number.
        var status = await provider.GetStatusAsync(invoice with { ProviderReference = sent.ProviderReference }, credentials, default);

        // The first attempt is refused as already processed; the send still comes back as
        // received, with its own CUFE.
        Assert.Equal((FiscalOutcome.Received, "propio"), (sent.Outcome, sent.Cufe));
        Assert.Equal((FiscalOutcome.Accepted, "propio"), (status.Outcome, status.Cufe));
    }

    [Fact]
    public async Task A_taxxa_demo_invoice_read_back_with_the_number_a_retry_took_gets_its_own_xml_and_its_note_points_to_it()
    {
        var invoice = Invoice("SETP990000002", "1020304050");
        var taken = TaxxaDemoFiscalProvider.TestSetNumber(invoice.Number, invoice.IssuedLocal, 0).ToString();
        // The number an attempt-1 retry would register the invoice under.
        var registered = "SETP" + TaxxaDemoFiscalProvider.TestSetNumber(invoice.Number, invoice.IssuedLocal, 1);
        var provider = new TaxxaDemoFiscalProvider(new TaxxaFiscalProvider(new TaxxaDemoStub(taken), NullLogger<TaxxaFiscalProvider>.Instance),
            new TaxxaDemoOptions { Username = "demo@example.com", Password = "clave" });
        var credentials = new FiscalCredentials(FiscalEnvironment.Test, "", "", null, null);

        // As stored on an earlier run of the server: no submission in this one.
        var xml = await provider.DownloadXmlAsync(invoice with { ProviderReference = registered }, credentials, default);
        // A credit note that points to the invoice under its registered number.
        var note = await provider.SubmitAsync(invoice with
        {
            Kind = ElectronicDocumentKind.CreditNote, Prefix = "NC", Consecutive = 1, Number = "NC1",
            Reference = new FiscalReference(ElectronicDocumentKind.Invoice, invoice.Number, "propio", invoice.IssuedLocal, "Devolución", 2, registered),
        }, credentials, default);

        // The XML comes from the reply for the registered number, not the taken one, and the note
        // is received.
        Assert.Equal(("propio", FiscalOutcome.Received), (Encoding.UTF8.GetString(xml), note.Outcome));
    }

    /// <summary>The shared demo account: the <paramref name="taken"/> test-set number belongs to another document.</summary>
    private sealed class TaxxaDemoStub(string taken) : HttpMessageHandler, IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(this, false);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var body = await request.Content!.ReadAsStringAsync(ct);
            // An add that carries the taken number is refused as already processed; any other add
            // is received but not yet approved. Other calls about the taken number return another
            // document's hash and receipt; the rest return this document's own.
            var json = body.Contains("fjTokenGenerate") ? """{"rerror":0,"jret":{"stoken":"t"}}"""
                : body.Contains("fjDocumentAdd") ? body.Contains(taken) ? """{"rerror":1,"smessage":"Regla: 90, Rechazo: documento procesado anteriormente"}"""
                    : """{"rerror":0,"jret":{"scufe":"propio","yapprovedbytaxoffice":"N"}}"""
                : body.Contains(taken) ? """{"rerror":0,"jret":{"shash":"ajeno","wdocumentstatus":"O","sreceiptxml":"YWplbm8="}}"""
                : """{"rerror":0,"jret":{"shash":"propio","wdocumentstatus":"O","sreceiptxml":"cHJvcGlv"}}""";
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) };
        }
    }

    [Fact]
    public async Task An_email_reaches_the_smtp_server_with_its_attachment()
    {
        // Port 0 makes the system pick a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The server starts accepting before the send, so the connection has someone to answer it.
        var received = ReceiveOneAsync(listener);
        var sender = new MessageSender(new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>());

        // The port is the one the listener actually got.
        await sender.SendEmailAsync(new SmtpSettings("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, false, "", "",
                "tienda@example.com", "Tienda Uno"), "cliente@example.com", "Su factura", "<p>Gracias</p>",
            [new OutgoingAttachment("factura.pdf", "application/pdf", "%PDF-1.4"u8.ToArray())], default);

        var (rcpt, data) = await received;
        listener.Stop();
        // The recipient is recorded as sent after "RCPT TO:", angle brackets included.
        Assert.Equal("<cliente@example.com>", rcpt);
        Assert.Contains("Subject: Su factura", data);
        Assert.Contains("factura.pdf", data);
    }

    [Fact]
    public async Task A_backup_restores_into_another_database_with_its_rows()
    {
        // The server comes from LANVEREX_TEST_PG when that variable is set.
        var admin = Environment.GetEnvironmentVariable("LANVEREX_TEST_PG")
                    ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=postgres";
        // A new database per run, so runs do not collide.
        var name = "lanverex_backup_" + Guid.NewGuid().ToString("N");
        await using (var connection = new NpgsqlConnection(admin))
        {
            await connection.OpenAsync();
            // A database name cannot be a command parameter, so it goes into the statement text.
            await new NpgsqlCommand($"CREATE DATABASE {name}", connection).ExecuteNonQueryAsync();
        }
        var cs = new NpgsqlConnectionStringBuilder(admin) { Database = name }.ConnectionString;
        await using (var db = new NpgsqlConnection(cs))
        {
            await db.OpenAsync();
            // Three tables: three sales, one product row and two migrations; the later migration
            // is the last.
            await new NpgsqlCommand("""
                CREATE SCHEMA lanverex;
                CREATE TABLE lanverex.sales (id int); INSERT INTO lanverex.sales VALUES (1), (2), (3);
                CREATE TABLE lanverex.inventario_producto (id int); INSERT INTO lanverex.inventario_producto VALUES (1);
                CREATE TABLE lanverex.historial_migraciones (migracion_id text);
                INSERT INTO lanverex.historial_migraciones VALUES ('20260101000000_Inicial'), ('20260301000000_Huellas');
                """, db).ExecuteNonQueryAsync();
        }
        var dir = Directory.CreateTempSubdirectory("lanverex-backup").FullName;
        // An uploaded file in the data directory, so the backup has files to carry as well as the
        // database.
        Directory.CreateDirectory(Path.Combine(dir, UploadedFiles.Folder));
        await File.WriteAllTextAsync(Path.Combine(dir, UploadedFiles.Folder, "logo.png"), "logo");
        var options = Options.Create(new LanverexOptions { DataDirectory = dir });
        var service = new PgDumpBackupService(new DatabaseConnection(cs), options, new FileBackupLocation(options),
            new MarkedCipher(), ServerSecrets.LoadOrCreate(dir), new SystemClock(TimeProvider.System),
            NullLogger<PgDumpBackupService>.Instance, null!);

        // Takes a backup and then verifies it by restoring into another database and counting the
        // rows.
        var backup = await service.RunAsync("prueba");
        var restored = await service.VerifyAsync(backup.FilePath!);

        Assert.True(backup.Success, backup.Error);
        Assert.True(restored.Success, restored.Error);
        // Expected: 3 tables, 3 sales, 1 product, and the last migration recorded.
        Assert.Equal((3, 3L, 1L, "20260301000000_Huellas"), (restored.Tables, restored.Sales, restored.Products, restored.LastMigration));
    }

    [Fact]
    public void A_hashed_pin_verifies_and_a_wrong_one_is_refused()
    {
        // Random keys, since a PIN only has to verify against the same hasher.
        var hasher = new Argon2PasswordHasher(new ServerSecrets
        {
            JwtSigningKey = RandomNumberGenerator.GetBytes(32), PinLookupKey = RandomNumberGenerator.GetBytes(32),
        });

        var stored = hasher.Hash("4821");

        // The right PIN verifies; one digit off is refused.
        Assert.True(hasher.Verify("4821", stored));
        Assert.False(hasher.Verify("4822", stored));
    }

    /// <summary>
    /// The consecutive is the number after its 4-character prefix: "SETP990000001" gives 990000001,
    /// inside the 990000000 to 995000000 range.
    /// </summary>
    private static FiscalDocumentData Invoice(string number, string buyer) => new(
        ElectronicDocumentKind.Invoice, "SETP", long.Parse(number[4..]), number, new DateTime(2026, 1, 15, 10, 30, 0),
        FiscalEnvironment.Test, new FiscalSeller("900123456", 7, "Tienda Uno", "Calle 1", "Bogotá", "6010000", "t@example.com", "48"),
        new FiscalParty(13, buyer, null, "Ana Pérez", null, null, null, false),
        [new FiscalLine(1, "P1", "Café", "94", 1m, 10000m, 10000m, 0m, 10000m, "01", 19m, 1900m, 11900m)],
        [new FiscalTax("01", 19m, 10000m, 1900m)], [new FiscalPayment("10", "Efectivo", 11900m)],
        new FiscalTotals(10000m, 0m, 10000m, 1900m, 11900m),
        new FiscalRange("18760000001", new DateOnly(2026, 1, 1), "SETP", 990000000, 995000000, new DateOnly(2026, 1, 1), new DateOnly(2027, 1, 1), "clave"),
        null!, "", false, "Caja 1", "cajero");

    /// <summary>The text that each page's content streams draw.</summary>
    private static string PdfText(byte[] pdf)
    {
        // Import mode is enough to read the page contents.
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        var text = new StringBuilder();
        foreach (var page in doc.Pages)
            foreach (var item in page.Contents.Elements)
                if (item is PdfSharp.Pdf.Advanced.PdfReference { Value: PdfDictionary { Stream: { } stream } })
                    text.Append(Encoding.Latin1.GetString(stream.UnfilteredValue));
        return text.ToString();
    }

    /// <summary>A plain SMTP server for one message: the recipient and the DATA it received.</summary>
    private static async Task<(string Rcpt, string Data)> ReceiveOneAsync(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.Latin1);
        // SMTP lines end in CRLF; AutoFlush sends each reply as soon as it is written.
        var writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
        // The greeting comes first; the client waits for it before it sends anything.
        await writer.WriteLineAsync("220 prueba");
        string rcpt = "", data = "";
        while (await reader.ReadLineAsync() is { } line)
        {
            var verb = line.Split(' ')[0].ToUpperInvariant();
            // After 354, the message lines are collected until a lone "." ends the data.
            if (verb == "DATA")
            {
                await writer.WriteLineAsync("354 fin con .");
                var body = new StringBuilder();
                while (await reader.ReadLineAsync() is { } l && l != ".") body.AppendLine(l);
                data = body.ToString();
                await writer.WriteLineAsync("250 recibido");
            }
            else if (verb == "QUIT")
            {
                await writer.WriteLineAsync("221 adiós");
                break;
            }
            else
            {
                // Every other command gets 250; for RCPT, the text after the colon is kept.
                if (verb == "RCPT") rcpt = line[(line.IndexOf(':') + 1)..].Trim();
                await writer.WriteLineAsync("250 ok");
            }
        }
        return (rcpt, data);
    }

    /// <summary>Backups are encrypted by the server's key ring; here a mark in front stands for it.</summary>
    private sealed class MarkedCipher : IBackupCipher
    {
        /// <summary>
        /// The mark written in front of the backup data.
        /// </summary>
        private static readonly byte[] Mark = "PRUEBA"u8.ToArray();

        public async Task EncryptAsync(Stream plain, Stream output, CancellationToken ct = default)
        {
            // The mark goes first, then the plain bytes unchanged.
            await output.WriteAsync(Mark, ct);
            await plain.CopyToAsync(output, ct);
        }

        public async Task<bool> IsEncryptedAsync(string file, CancellationToken ct = default)
        {
            var head = new byte[Mark.Length];
            await using var input = File.OpenRead(file);
            // The file counts as encrypted only if its first bytes are the whole mark.
            return await input.ReadAsync(head, ct) == Mark.Length && head.AsSpan().SequenceEqual(Mark);
        }

        public async Task DecryptAsync(string file, Stream plain, CancellationToken ct = default)
        {
            await using var input = File.OpenRead(file);
            // Skips the mark and copies the rest as the plain data.
            input.Position = Mark.Length;
            await input.CopyToAsync(plain, ct);
        }
    }
}
