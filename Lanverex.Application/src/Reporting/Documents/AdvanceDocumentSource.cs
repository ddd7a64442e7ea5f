/*
 * Builds the printable advance receipt. A record bundles the advance, the party's advance balance
 * and the document frame. The constructor maps that record to named fields once. GetAsync loads
 * the record by id, and FindAsync turns a typed number, or nothing, into an id. Ticket lays out
 * the two roll designs with placeholders in braces and band conditions that refer to the schema's
 * field names, so renaming a field means updating the layout too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Sales;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents
{
    /// <summary>Un anticipo con su saldo de anticipos.</summary>
    public sealed record AdvancePrint(Advance Advance, decimal Balance,
        DocumentFrame Frame);

    /// <summary>El origen de datos del anticipo.</summary>
    public sealed class AdvanceDocumentSource : DocumentSource<AdvancePrint>
    {
        /// <summary>La clave del origen de datos.</summary>
        public const string SourceKey = "doc:anticipo";

        /// <summary>
        /// Store used both to load the advance and its cash session and to compute the balance.
        /// </summary>
        private readonly IDataStore data;
        private readonly DocumentFrameService frames;

        /// <summary>Crea el origen de datos.</summary>
        public AdvanceDocumentSource(IDataStore data, DocumentFrameService frames)
        {
            this.data = data;
            this.frames = frames;
            // Any party other than Customer or Employee gets the supplier title, since the
            // switch's fallback covers every remaining value. The date is stored in UTC and
            // converted through the frame's Local, so it follows the frame built for the register.
            Schema = DocumentFrameFields.Frame(new DocumentSchema<AdvancePrint>(),
                    x => x.Frame)
                .Text("Titulo", "Título", x => x.Advance.Party switch
                {
                    AdvanceParty.Customer => "ANTICIPO DE CLIENTE",
                    AdvanceParty.Employee => "ANTICIPO A EMPLEADO",
                    _ => "ANTICIPO A PROVEEDOR",
                })
                .Bool("EsDeCliente", "Es anticipo de un cliente",
                    x => x.Advance.Party == AdvanceParty.Customer)
                .Text("Numero", "Número", x => x.Advance.Number)
                .DateTime("Fecha", "Fecha y hora", x => x.Frame.Local(x.Advance.OccurredUtc))
                .Text("Usuario", "Usuario", x => x.Advance.UserName)
                .Text("Tercero", "Cliente, empleado o proveedor", x => x.Advance.PartyName)
                .Text("TerceroDocumento", "Documento del tercero", x => x.Advance.PartyDocument)
                .Money("Valor", "Valor", x => x.Advance.Amount)
                .Text("Medio", "Medio de pago", x => x.Advance.MethodName)
                .Text("Referencia", "Referencia del pago", x => x.Advance.Reference)
                .Text("Nota", "Nota", x => x.Advance.Note)
                .Money("SaldoAnticipos", "Saldo de anticipos", x => x.Balance);
        }

        /// <inheritdoc cref="DocumentSource{T}.Key"/>
        protected override string Key => SourceKey;

        /// <inheritdoc cref="DocumentSource{T}.Name"/>
        protected override string Name => "Anticipo";

        /// <inheritdoc cref="DocumentSource{T}.Description"/>
        protected override string Description =>
            "Anticipo de un cliente o a un empleado o proveedor, con su saldo de anticipos.";

        /// <inheritdoc cref="DocumentSource{T}.Group"/>
        protected override string Group => "Caja";

        /// <inheritdoc cref="DocumentSource{T}.Schema"/>
        protected override DocumentSchema<AdvancePrint> Schema { get; }

        /// <inheritdoc cref="DocumentSource{T}.GetAsync"/>
        protected override async Task<AdvancePrint?> GetAsync(Guid id,
            DocumentLoadOptions options, CancellationToken ct)
        {
            var advance = await data.FirstOrDefaultAsync(
                data.Query<Advance>().Where(x => x.Id == id), ct);
            // A missing advance yields null rather than an exception, leaving the caller to handle
            // an absent document.
            if (advance is null) return null;
            // The register is null both when the advance has no cash session and when the session
            // row is not found, and the frame is then built without a register.
            var registerId = advance.CashSessionId is { } sid
                ? await data.FirstOrDefaultAsync(data.Query<CashSession>()
                    .Where(s => s.Id == sid).Select(s => (Guid?)s.RegisterId), ct)
                : null;
            // The balance depends only on the party kind and party id, not on this advance's date,
            // so it is not tied to the moment the advance was recorded.
            var balance = await AdvanceService.BalanceAsync(data,
                advance.Party, advance.PartyId, ct);
            var frame = await frames.BuildAsync(registerId, null, ct);
            return new AdvancePrint(advance, balance, frame);
        }

        /// <inheritdoc cref="DocumentSource.FindAsync"/>
        public override async Task<Guid?> FindAsync(string? number,
            CancellationToken ct = default)
        {
            var q = data.Query<Advance>();
            // A blank or whitespace-only number is treated the same as none and falls through to
            // the latest advance.
            if (!string.IsNullOrWhiteSpace(number))
            {
                // Only surrounding spaces are removed; the match against the stored number is
                // otherwise exact.
                var n = number.Trim();
                return await data.FirstOrDefaultAsync(q.Where(a => a.Number == n)
                    .Select(a => (Guid?)a.Id), ct);
            }
            // Sin número, el último anticipo.
            return await data.FirstOrDefaultAsync(q.OrderByDescending(a => a.OccurredUtc)
                .Select(a => (Guid?)a.Id), ct);
        }

        /// <summary>Los diseños del anticipo en la fábrica de documentos.</summary>
        public override IEnumerable<FactoryDesign> FactoryDesigns()
        {
            // Both designs share the same layout and differ only in the paper width passed to
            // Ticket.
            yield return new FactoryDesign("anticipo-80", "Anticipo 80 mm",
                "El comprobante de anticipo en rollo de 80 mm.", SourceKey, Ticket(80));
            yield return new FactoryDesign("anticipo-58", "Anticipo 58 mm",
                "El comprobante de anticipo en rollo de 58 mm.", SourceKey, Ticket(58));
        }

        /// <summary>El comprobante, el mismo en 80 y en 58 milímetros.</summary>
        internal static ReportLayout Ticket(int paperMm)
        {
            var b = LayoutBuilder.Roll(paperMm);
            DocumentHeaders.RollHeader(b);
            // Valor appears twice: once as the large, bold total and once beside the payment
            // method.
            b.Band(ReportBandKind.Detail).Text("{Titulo}", bold: true,
                    align: ReportTextAlign.Center)
                .Text("No. {Numero}", bold: true, align: ReportTextAlign.Center)
                .Pair("{Fecha}", "{Usuario}").Pair("{Tercero}", "{TerceroDocumento}")
                .Separator()
                .Pair("VALOR", "{Valor}", true, b.FontSize + 3, null, 0.55)
                .Pair("{Medio}", "{Valor}");
            // The band's condition names the Referencia field, which ties this line to that field.
            b.Band(ReportBandKind.Detail, when: "Referencia")
                .Pair("  Referencia", "{Referencia}");
            b.Band(ReportBandKind.Detail, when: "Nota")
                .Text("Nota: {Nota}");
            b.Band(ReportBandKind.Detail)
                .Pair("Saldo de anticipos", "{SaldoAnticipos}");
            // The condition negates EsDeCliente, which ties the signature block to advances made
            // to an employee or a supplier.
            b.Band(ReportBandKind.Detail, when: "!EsDeCliente")
                .Space(4)
                .Text("Recibí: ____________________", align: ReportTextAlign.Center)
                .Text("{Tercero} · {TerceroDocumento}", align: ReportTextAlign.Center);
            // Math.Min caps the barcode width at 56, so on a layout narrower than that it takes
            // the full width, b.Width.
            b.Band(ReportBandKind.ReportFooter).Barcode("Numero", 10,
                Math.Min(b.Width, 56));
            // The footer is added after the report-footer barcode band, so it follows the barcode
            // in the layout.
            DocumentHeaders.RollFooter(b);
            return b.Build();
        }
    }
}
