/*
 * Declares the back-office menu as one static tree and filters it per user when rendering.
 * Sections holds the four section keys, and each top-level entry in Nodes names one of them.
 * Groups carry their screens as Children, built mostly through Leaf. Visible decides an entry from
 * the session's permissions and licensed modules, and recurses into groups. Because the static
 * members are public, other code can walk the same tree with a session of its own. The component
 * instance only applies Visible with its injected session, and re-renders whenever that session
 * raises Changed, from OnInitialized until Dispose.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Layout;

/// <summary>
/// The side menu of the back office: sections, modules and their screens. An entry shows when the
/// user holds its permission and the licence has its module; a group shows while one of its
/// screens does. The global search indexes the same tree.
/// </summary>
public partial class NavMenu : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies both checks used by Visible, Has for permissions and HasModule for the licence, and
    /// the Changed event that triggers re-rendering.
    /// </summary>
    [Inject] private ClientSession Session { get; set; } = default!;

    /// <summary>
    /// The second argument of every top-level NavNode must match one of these keys exactly, such as
    /// "gestion" for Inventario, since both are plain strings.
    /// </summary>
    public static readonly IReadOnlyList<NavSection> Sections =
    [
        new("operacion", "Operación"),
        new("gestion", "Gestión"),
        new("analisis", "Análisis"),
        new("admin", "Administración")
    ];

    /// <summary>
    /// Builds a child entry with an empty section key and no icon, so it has meaning only inside a
    /// group's Children. The fifth argument is the module, not a second permission: Leaf(...,
    /// "einvoice.manage", "EInvoicing") requires both the permission and the EInvoicing module. A
    /// null permission, as on inventario.productos, leaves only the module check, and that entry
    /// names no module either.
    /// </summary>
    private static NavNode Leaf(string key, string title, string href, string? permission, string? module = null)
        => new(key, "", title, "", href, permission, Module: module);

    /// <summary>
    /// Top-level nodes take key, section, title, icon, href and permission by position; groups give
    /// no href and name Children instead, so their visibility comes from their screens. Hrefs are
    /// relative with no leading slash: "admin/conceptos-caja" is the page routed at
    /// "/admin/conceptos-caja", whose RequirePermission("settings.manage") matches the leaf. The
    /// Restaurante group carries Module "Restaurant" itself, so it hides without that module even
    /// though its leaves name none. reportes.catalogo uses the full constructor because Leaf has no
    /// ExactMatch parameter, and its href "reportes" is a prefix of every sibling's href.
    /// </summary>
    public static readonly IReadOnlyList<NavNode> Nodes =
    [
        new("home", "operacion", "Inicio", Icons.Material.Rounded.Home, "home", ExactMatch: true),
        new("vender", "operacion", "Vender", Icons.Material.Rounded.PointOfSale, "caja", "sales.create"),
        new("reservas", "operacion", "Reservas", Icons.Material.Rounded.EventSeat, "reservas", "tables.operate", Module: "Restaurant"),
        new("cocina", "operacion", "Cocina", Icons.Material.Rounded.SoupKitchen, "cocina", "kitchen.view", Module: "Restaurant"),

        new("inventario", "gestion", "Inventario", Icons.Material.Rounded.Inventory2, Children:
        [
            Leaf("inventario.productos", "Productos", "productos", null),
            Leaf("inventario.categorias", "Categorías", "productos/categorias", "catalog.manage"),
            Leaf("inventario.marcas", "Marcas", "productos/marcas", "catalog.manage"),
            Leaf("inventario.existencias", "Existencias", "inventario/existencias", "inventory.view"),
            Leaf("inventario.kardex", "Kardex", "inventario/kardex", "inventory.view"),
            Leaf("inventario.lotes", "Lotes y seriales", "inventario/lotes", "inventory.view"),
            Leaf("inventario.ingresos", "Ingresos", "inventario/ingresos", "inventory.manage"),
            Leaf("inventario.egresos", "Egresos", "inventario/egresos", "inventory.manage"),
            Leaf("inventario.produccion", "Producción", "inventario/produccion", "inventory.production"),
            Leaf("inventario.conteos", "Conteos", "inventario/conteos", "inventory.counts"),
            Leaf("inventario.faltantes", "Faltantes", "inventario/faltantes", "inventory.view"),
            Leaf("inventario.traslados", "Traslados", "inventario/traslados", "inventory.transfers"),
            Leaf("inventario.etiquetas", "Etiquetas y habladores", "inventario/etiquetas", "labels.print"),
            Leaf("inventario.reposicion-sedes", "Sugerido de traslado", "inventario/sugerido-traslado", "inventory.transfers")
        ]),
        new("ventas", "gestion", "Ventas", Icons.Material.Rounded.ReceiptLong, Children:
        [
            Leaf("ventas.documentos", "Documentos", "ventas/documentos", "reports.view"),
            Leaf("ventas.analisis", "Análisis de ventas", "ventas/analisis", "reports.view"),
            Leaf("ventas.electronicos", "Documentos electrónicos", "ventas/electronicos", "einvoice.manage", "EInvoicing"),
            Leaf("ventas.tarjetas", "Tarjetas regalo", "ventas/tarjetas", "giftcards.manage"),
            Leaf("ventas.clientes", "Clientes", "clientes", "customers.manage"),
            Leaf("ventas.apartados", "Apartados", "ventas/apartados", "sales.layaways"),
            Leaf("ventas.campanas", "Campañas", "ventas/campanas", "customers.manage"),
            Leaf("ventas.cartera", "Cartera", "ventas/cartera", "sales.credit"),
            Leaf("ventas.vendedores", "Vendedores", "ventas/vendedores", "sellers.manage"),
            Leaf("ventas.promociones", "Promociones", "productos/promociones", "promotions.manage")
        ]),
        new("compras", "gestion", "Compras", Icons.Material.Rounded.LocalShipping, Children:
        [
            Leaf("compras.proveedores", "Proveedores", "inventario/proveedores", "purchases.suppliers"),
            Leaf("compras.reposicion", "Reposición", "inventario/reposicion", "purchases.orders"),
            Leaf("compras.entradas", "Facturas de compra", "compras/entradas", "purchases.receive"),
            Leaf("compras.ordenes", "Órdenes de compra", "inventario/ordenes", "purchases.orders"),
            Leaf("compras.pagar", "Cuentas por pagar", "compras/cuentas-por-pagar", "purchases.manage"),
            Leaf("compras.devoluciones", "Devoluciones", "compras/devoluciones", "purchases.returns"),
            Leaf("compras.notas-credito", "Notas crédito", "compras/notas-credito", "purchases.returns"),
            Leaf("compras.analisis", "Análisis de compras", "compras/analisis", "reports.view"),
            Leaf("compras.retenciones", "Comprobantes de retención", "compras/comprobantes-retencion", "reports.view")
        ]),
        new("restaurante", "gestion", "Restaurante", Icons.Material.Rounded.Restaurant, Module: "Restaurant", Children:
        [
            Leaf("restaurante.plano", "Plano de mesas", "restaurante/plano", "settings.manage"),
            Leaf("restaurante.carta", "Carta", "restaurante/carta", "catalog.manage"),
            Leaf("restaurante.modificadores", "Modificadores", "restaurante/modificadores", "catalog.manage"),
            Leaf("restaurante.estaciones", "Estaciones de cocina", "restaurante/estaciones", "settings.manage"),
            Leaf("restaurante.meseros", "Meseros", "restaurante/meseros", "waiters.manage"),
            Leaf("restaurante.happy-hour", "Happy hour", "restaurante/happy-hour", "promotions.manage"),
            Leaf("restaurante.ajustes", "Ajustes del restaurante", "restaurante/ajustes", "settings.manage")
        ]),
        new("nomina", "gestion", "Nómina", Icons.Material.Rounded.Badge, Module: "Payroll", Children:
        [
            Leaf("nomina.liquidar", "Liquidar nómina", "nomina/liquidar", "payroll.run|payroll.pay"),
            Leaf("nomina.empleados", "Empleados", "nomina/empleados", "payroll.employees"),
            Leaf("nomina.seguridad", "Seguridad social", "nomina/seguridad-social", "payroll.run"),
            Leaf("nomina.electronica", "Nómina electrónica", "nomina/electronica", "payroll.run"),
            Leaf("nomina.ajustes", "Ajustes de nómina", "nomina/ajustes", "payroll.settings")
        ]),

        new("reportes", "analisis", "Reportes", Icons.Material.Rounded.Assessment, Children:
        [
            Leaf("reportes.tablero", "Tablero en vivo", "reportes/tablero", "reports.view"),
            new("reportes.catalogo", "", "Todos los reportes", "", "reportes", "reports.view", ExactMatch: true),
            Leaf("reportes.turnos", "Turnos de caja", "reportes/turnos", "reports.view"),
            Leaf("reportes.impuestos", "Impuestos", "reportes/impuestos", "reports.view"),
            Leaf("reportes.meseros", "Rendimiento de meseros", "reportes/meseros", "reports.view", "Restaurant"),
            Leaf("reportes.propinas", "Propinas", "reportes/propinas", "reports.view", "Restaurant"),
            Leaf("reportes.antifraude", "Antifraude", "reportes/antifraude", "antifraud.view"),
            Leaf("reportes.disenados", "Reportes diseñados", "reportes/disenados", "reports.view"),
            Leaf("reportes.libro", "Libro contable", "reportes/libro-contable", "reports.view"),
            Leaf("reportes.puc", "Plan de cuentas", "reportes/plan-de-cuentas", "reports.view"),
            Leaf("reportes.tesoreria", "Tesorería", "contabilidad/tesoreria", "treasury.manage")
        ]),

        new("config", "admin", "Configuración", Icons.Material.Rounded.Settings, Children:
        [
            Leaf("config.negocio", "Negocio", "admin/negocio", "settings.manage"),
            Leaf("config.empresas", "Empresas", "admin/empresas", "settings.manage"),
            Leaf("config.sucursales", "Sedes, bodegas y cajas", "admin/sucursales", "stores.manage"),
            Leaf("config.ventas", "Ventas y tiquete", "admin/ventas", "settings.manage"),
            Leaf("config.pagos", "Formas de pago", "admin/pagos", "settings.manage"),
            Leaf("config.conceptos", "Conceptos de caja", "admin/conceptos-caja", "settings.manage"),
            Leaf("config.impuestos", "Impuestos", "productos/impuestos", "catalog.manage"),
            Leaf("config.unidades", "Unidades", "productos/unidades", "catalog.manage"),
            Leaf("config.numeracion", "Numeración", "admin/numeracion", "settings.manage"),
            Leaf("config.facturacion", "Facturación electrónica", "admin/facturacion-electronica", "einvoice.manage"),
            Leaf("config.monedas", "Monedas y tasas", "admin/monedas", "settings.manage"),
            Leaf("config.inventario", "Inventario", "admin/inventario", "settings.manage"),
            Leaf("config.dispositivos", "Impresoras y dispositivos", "admin/dispositivos", "settings.manage"),
            Leaf("config.visor", "Visor del cliente", "admin/visor", "settings.manage"),
            Leaf("config.formas-libres", "Formas libres", "admin/formas-libres", "settings.manage"),
            Leaf("config.imprenta", "Imprenta digital", "admin/imprenta-digital", "settings.manage"),
            Leaf("config.mensajeria", "Mensajería", "admin/mensajeria", "settings.manage"),
            Leaf("config.integraciones", "Integraciones", "admin/integraciones", "integrations.manage"),
            Leaf("config.datos", "Datos personales", "admin/datos-personales", "settings.manage"),
            Leaf("config.usuarios", "Usuarios", "admin/users", "users.manage"),
            Leaf("config.roles", "Roles y permisos", "admin/roles", "roles.manage"),
            Leaf("config.equipos", "Equipos", "admin/equipos", "users.manage"),
            Leaf("config.asistencia", "Asistencia", "admin/asistencia", "users.manage"),
            Leaf("config.capacitacion", "Capacitación", "admin/capacitacion", "training.manage"),
            Leaf("config.sistema", "Sistema", "admin/system", "settings.manage"),
            Leaf("config.licencia", "Licencia", "admin/licencia", "settings.manage"),
            Leaf("config.vaciar", "Vaciar datos", "admin/vaciar-datos", "data.reset"),
            Leaf("auditoria", "Auditoría", "admin/audit", "audit.view")
        ])
    ];

    /// <summary>The entry is the user's: permission held and module licensed; a group, while a child is.</summary>
    public static bool Visible(NavNode node, ClientSession session)
        => (node.Permission is null || node.Permission.Split('|').Any(session.Has))
           && (node.Module is null || session.HasModule(node.Module))
           && (!node.IsGroup || node.Children!.Any(c => Visible(c, session)));

    /// <summary>
    /// Applies Visible with the injected session for the markup. Visible splits a permission on '|'
    /// and needs any one part, so holding only "payroll.pay" passes "payroll.run|payroll.pay"; a
    /// null permission or module skips that check. A group must pass its own checks and then have
    /// at least one child that passes, recursively, so the Nómina group hides without the Payroll
    /// module whatever permissions are held. Example: a user with only "reports.view" and no
    /// Restaurant module sees Reportes without Rendimiento de meseros and Propinas, and sees no
    /// Restaurante group.
    /// </summary>
    private bool Show(NavNode node) => Visible(node, Session);

    /// <summary>
    /// Subscribes for the component's whole lifetime; Dispose removes the same handler, so the
    /// session keeps no reference to a disposed menu.
    /// </summary>
    protected override void OnInitialized() => Session.Changed += OnSessionChanged;

    /// <summary>
    /// Changed may be raised outside the renderer's synchronization context, so the re-render goes
    /// through InvokeAsync instead of calling StateHasChanged directly; every Show call is then
    /// evaluated again against the changed permissions or licence.
    /// </summary>
    private void OnSessionChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => Session.Changed -= OnSessionChanged;
}
