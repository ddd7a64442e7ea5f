using Lanverex.Application.Abstractions;
using Lanverex.Domain.Cash;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;

namespace Lanverex.Application.Retail;

/// <summary>
/// Prefijos y folios de los documentos —todos en un mismo lugar—. El consecutivo
/// de cada tipo se lee en un solo sitio, con sus reglas, para que ninguna pantalla
/// calcule su propio número.
/// </summary>
public sealed class DocumentSeriesService
{
    /// <summary>
    /// Audit category under which every prefix change made through SaveAsync is recorded.
    /// </summary>
    public const string AuditPrefixes = "settings.numbering";

    private readonly IDataStore _data;
    private readonly IUnitOfWork _uow;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;

    public DocumentSeriesService(IDataStore data, IUnitOfWork uow, IAuditLog audit, IClock clock)
    {
        _data = data;
        _uow = uow;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>Los documentos del negocio, agrupados como se leen en la pantalla.</summary>
    public async Task<IReadOnlyList<DocumentSeriesDto>> ListAsync(CancellationToken ct = default)
        => (await _data.ListAsync(_data.Query<DocumentSeries>(), ct))
            .OrderBy(s => Order(s.Kind)).ThenBy(s => s.Kind)
            .Select(s => new DocumentSeriesDto((int)s.Kind, Name(s.Kind), s.Prefix, s.NextNumber,
                                               s.Format(s.NextNumber))).ToList();

    /// <summary>
    /// El número del próximo documento, para mostrarlo antes de la venta. Es una
    /// vista: no lo reserva; quien emite el documento consume su propio
    /// número. Quien crea el documento ve su folio, aunque pueda no tocar los
    /// prefijos.
    /// </summary>
    public async Task<string> PeekAsync(Actor actor, SeriesKind kind, CancellationToken ct = default)
    {
        // El folio lo ve quien emite ese documento: basta un permiso de creación,
        // del tipo que sea.
        var needed = WhoCreates(kind);
        // Holding any one of the listed permissions is enough. With none of them, Require is
        // called on the first so the refusal comes from the usual permission check.
        if (!needed.Any(actor.Has)) actor.Require(needed[0]);

        // Un documento que no se haya usado todavía muestra su consecutivo inicial.
        var stored = await _data.FirstOrDefaultAsync(_data.Query<DocumentSeries>().Where(s => s.Kind == kind), ct);
        // A kind with no stored row falls back to its default series. A kind with neither a row
        // nor a default gets an empty string.
        var serie = stored ?? DocumentSeries.Defaults().FirstOrDefault(d => d.Kind == kind);
        return serie?.Format(serie.NextNumber) ?? "";
    }

    /// <summary>Guarda los prefijos, y deja rastro de cada uno que cambió.</summary>
    public async Task<IReadOnlyList<DocumentSeriesDto>> SaveAsync(Actor actor, SaveDocumentPrefixesRequest request,
                                                                 CancellationToken ct = default)
    {
        // The permission is checked before anything is read or changed.
        actor.Require("settings.manage");
        var stored = await _data.ListAsync(_data.Query<DocumentSeries>(), ct);
        var cambios = new List<string>();

        foreach (var input in request.Series)
        {
            // Only existing series can be renamed, and no row is created here. An unknown kind
            // aborts the whole request before this method saves anything.
            var serie = stored.FirstOrDefault(s => (int)s.Kind == input.Kind)
                ?? throw AppException.NotFound("series.not_found", "Ese documento no tiene numeración.");

            // Cada prefijo que cambia queda anotado: nadie decide en silencio cuál
            // es el folio de hoy.
            var antes = serie.Prefix;
            // Domain rule failures become validation errors, prefixed with the document name so
            // the user can tell which row was rejected.
            try { serie.SetPrefix(input.Prefix); }
            catch (Domain.Common.DomainException ex)
            { throw new AppException(AppErrorKind.Validation, ex.Code, $"{Name(serie.Kind)}: {ex.Message}"); }

            // This compares the prefix SetPrefix kept, not the raw input, so input that ends up
            // equal to the old prefix records nothing. A kind sent twice is applied twice, and the
            // last value wins.
            if (antes != serie.Prefix) cambios.Add($"{Name(serie.Kind)}: «{antes}» → «{serie.Prefix}»");
        }

        // No puede haber dos documentos con el mismo prefijo, ni dos sin prefijo.
        if (stored.GroupBy(s => s.Prefix).FirstOrDefault(g => g.Count() > 1) is { } repetido)
        {
            // The check runs over every stored series after the new prefixes are applied, so a new
            // prefix can clash with an untouched one. An empty key means two series without a
            // prefix. Only the first clashing group is reported.
            throw AppException.Conflict("series.prefix_taken",
                repetido.Key.Length == 0
                    ? "Solo un documento puede ir sin prefijo: " + string.Join(" y ", repetido.Select(s => Name(s.Kind))) + "."
                    : $"El prefijo {repetido.Key} lo tienen {string.Join(" y ", repetido.Select(s => Name(s.Kind)))}.");
        }

        // With no changes there is no audit entry and no save, and the current list is returned as
        // is.
        if (cambios.Count > 0)
        {
            // A single entry covers the whole batch, with one "name: old → new" item per changed
            // series.
            _audit.Add(new AuditEntry(_clock.UtcNow, AuditPrefixes, actor.UserId, null, actor.Terminal,
                string.Join("; ", cambios)));
            await _uow.SaveChangesAsync(ct);
        }

        // The list is reloaded so the caller sees the formatted next numbers under the new
        // prefixes.
        return await ListAsync(ct);
    }

    /// <summary>
    /// Quién emite cada documento: basta uno de estos permisos para ver el folio
    /// que le toca.
    /// </summary>
    private static string[] WhoCreates(SeriesKind kind) => kind switch
    {
        SeriesKind.PurchaseEntry => ["purchases.receive"],
        SeriesKind.PurchaseReturn => ["purchases.returns"],
        SeriesKind.PurchaseOrder => ["purchases.orders"],
        SeriesKind.ManualPayable or SeriesKind.SupplierPayment => ["purchases.manage"],
        SeriesKind.Adjustment or SeriesKind.StockIn or SeriesKind.StockOut
            => ["inventory.manage"],
        SeriesKind.Transfer => ["inventory.transfers"],
        SeriesKind.PhysicalCount => ["inventory.counts"],
        SeriesKind.Production => ["inventory.production"],
        SeriesKind.Quote => ["sales.quotes"],
        SeriesKind.Order => ["sales.orders"],
        SeriesKind.Layaway => ["sales.layaways"],
        SeriesKind.ManualReceivable => ["sales.credit"],
        SeriesKind.CashReceipt => ["sales.credit", "sales.layaways", "giftcards.manage",
                               "sales.create"],
        SeriesKind.Advance => ["sales.credit", "purchases.manage", "payroll.pay"],
        SeriesKind.PayrollRun => ["payroll.run"],
        SeriesKind.PayrollPayment => ["payroll.pay"],
        SeriesKind.Treasury => ["treasury.manage"],
        _ => ["sales.create"],
    };

    /// <summary>El orden en que se leen: las ventas, las compras y la nómina por separado.</summary>
    private static int Order(SeriesKind kind) => kind switch
    {
        SeriesKind.SaleTicket or SeriesKind.ReturnTicket or SeriesKind.OfflineTicket or SeriesKind.ZReport
            or SeriesKind.Quote or SeriesKind.Order or SeriesKind.Layaway or SeriesKind.CashReceipt
            or SeriesKind.ManualReceivable or SeriesKind.Advance => 1,
        SeriesKind.PurchaseEntry or SeriesKind.PurchaseOrder or SeriesKind.ManualPayable
            or SeriesKind.SupplierPayment or SeriesKind.PurchaseReturn => 2,
        SeriesKind.PayrollRun or SeriesKind.PayrollPayment => 4,
        _ => 3,
    };

    /// <summary>El nombre que la persona reconoce: ni la clave ni «ClosingZ».</summary>
    public static string Name(SeriesKind kind) => kind switch
    {
        SeriesKind.SaleTicket => "Tiquete de venta",
        SeriesKind.ReturnTicket => "Devolución de venta",
        SeriesKind.OfflineTicket => "Tiquete sin conexión",
        SeriesKind.ZReport => "Cierre de caja (Z)",
        SeriesKind.Quote => "Cotización",
        SeriesKind.Order => "Pedido",
        SeriesKind.Layaway => "Apartado",
        SeriesKind.CashReceipt => "Recibo de caja",
        SeriesKind.Advance => "Anticipo",
        SeriesKind.ManualReceivable => "Deuda manual de cliente",
        SeriesKind.PurchaseEntry => "Compra",
        SeriesKind.PurchaseReturn => "Devolución a proveedor",
        SeriesKind.PurchaseOrder => "Orden de compra",
        SeriesKind.SupplierPayment => "Pago a proveedor",
        SeriesKind.ManualPayable => "Deuda manual con proveedor",
        SeriesKind.Adjustment => "Ajuste de inventario",
        SeriesKind.Transfer => "Traslado",
        SeriesKind.PhysicalCount => "Conteo físico",
        SeriesKind.StockIn => "Ingreso de inventario",
        SeriesKind.StockOut => "Egreso de inventario",
        SeriesKind.Production => "Producción por lotes",
        SeriesKind.PayrollRun => "Liquidación de nómina",
        SeriesKind.PayrollPayment => "Pago de nómina",
        SeriesKind.Treasury => "Tesorería",
        _ => kind.ToString(),
    };
}
