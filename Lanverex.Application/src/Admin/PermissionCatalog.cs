/*
 * Holds a fixed, static catalog of permissions that a role can be given or lose one at a time.
 * Each permission is described by a key, an area, a group, a display name and a help text. The
 * ordered list is the single source: a dictionary keyed on the permission key is built from it
 * once, and both Find and the name used in messages go through that dictionary. ModuleOf is
 * separate: it maps some keys to a module through a hard-coded switch and never reads the list.
 * All state is static and is filled in when the class is first used.
 */
using Lanverex.Domain.Modules;

namespace Lanverex.Application.Admin;

/// <summary>Los permisos sueltos de cada módulo: los que se dan o se le quitan a un rol uno por uno.</summary>
public static class PermissionCatalog
{
    /// <summary>
    /// Area value for the checkout entries, which are the sale, shift-and-cash and restaurant
    /// groups. It is copied as is into Entry.Area, so any comparison against an entry's area has to
    /// use this exact text.
    /// </summary>
    public const string Pos = "Caja";
    /// <summary>
    /// Area value for every other entry: inventory, purchases, sales management, reports, payroll,
    /// configuration, and users and security. Like Pos, it is an exact string, accent included, so
    /// a comparison typed without the accent would not match.
    /// </summary>
    public const string Office = "Administración";

    /// <summary>
    /// Sentence appended to the help text of each entry whose action falls back to a supervisor's
    /// PIN or fingerprint when the permission is missing. It begins with a space because it is
    /// joined directly after the entry's final period. For example, sales.hold's help ends "…Ventas
    /// y tiquete." followed by " Sin este permiso…". Both sides are constants, so every joined help
    /// text is built at compile time. Entries without it either state their own supervisor rule, as
    /// sales.discount does for the role's discount limit, or have none.
    /// </summary>
    private const string AskSupervisor =
        " Sin este permiso, la caja pide el PIN o la huella de un supervisor y queda en la bitácora.";

    /// <summary>
    /// Looks the key up in ByKey and returns the matching entry, or null when the catalog does not
    /// have it. The match is exact and case-sensitive because the dictionary uses the default
    /// string comparer. For example, "sales.void" returns the entry named "Devoluciones y
    /// anulaciones", while "Sales.Void" returns null. A null argument is not checked here, so the
    /// dictionary lookup throws ArgumentNullException, and Describe behaves the same way.
    /// </summary>
    public static Entry? Find(string permission) => ByKey.GetValueOrDefault(permission);

    /// <summary>A qué módulo pertenece el permiso, o <c>null</c> si no se cobra aparte.</summary>
    public static ModuleKind? ModuleOf(string permission) => permission switch
    {
        "payroll.employees" or "payroll.run" or "payroll.pay" or "payroll.settings" => ModuleKind.Payroll,
        "tables.void-sent" or "tables.operate" or "sales.courtesy" or "waiters.manage"
            or "kitchen.view" or "tables.transfer" => ModuleKind.Restaurant,
        "einvoice.choose" or "einvoice.manage" => ModuleKind.EInvoicing,
        "integrations.manage" => ModuleKind.Integrations,
        _ => null,
    };

    /// <summary>El nombre del permiso, para los avisos; si el catálogo no lo conoce, la clave.</summary>
    public static string Describe(string permission) => Find(permission)?.Name ?? permission;

    /// <summary>
    /// Ordered catalog with all Pos entries first, then all Office entries, and each Group's
    /// entries kept next to each other. Keys must be unique, because ByKey is built from this list
    /// with ToDictionary, which throws on a repeated key and so makes the whole class fail to
    /// initialise. Adding an entry here does not give it a module. ModuleOf only knows the keys
    /// written into its switch, so a new restaurant key added only here would get null from
    /// ModuleOf, which the switch's own comment reads as not charged separately.
    /// </summary>
    public static IReadOnlyList<Entry> Entries { get; } =
    [
        // ── Caja y venta ─────────────────────────────────────────────────
        new("sales.create", Pos, "Venta", "Vender en la caja",
            "Abrir la pantalla de caja, agregar productos y cobrar."),
        new("sales.hold", Pos, "Venta", "Dejar ventas en espera",
            "Guardar la venta en curso para atender a otro cliente y retomarla después. El máximo de ventas en espera por caja se fija en Configuración › Ventas y tiquete." + AskSupervisor),
        new("sales.remove-line", Pos, "Venta", "Quitar productos de la venta",
            "Quitar un producto ya registrado en la venta en curso, o bajarlo a cero con el botón −." + AskSupervisor),
        new("sales.reduce-quantity", Pos, "Venta", "Bajar la cantidad",
            "Disminuir la cantidad de un producto ya registrado (por ejemplo de 5 a 1) sin quitarlo. Lo vendido por peso no cuenta." + AskSupervisor),
        new("sales.clear", Pos, "Venta", "Vaciar la venta",
            "Descartar de una vez todos los productos de la venta en curso (F3 «Vaciar»)." + AskSupervisor),
        new("sales.discount", Pos, "Venta", "Dar descuentos",
            "Descontar un producto o toda la venta hasta el descuento máximo del rol. Por encima de ese límite, o sin este permiso, se pide un supervisor."),
        new("sales.price-change", Pos, "Venta", "Bajar el precio",
            "Cobrar un producto por debajo de su precio de lista, solo en esa venta." + AskSupervisor),
        new("sales.price-raise", Pos, "Venta", "Subir el precio",
            "Cobrar un producto por encima de su precio de lista, solo en esa venta." + AskSupervisor),
        new("sales.reprint", Pos, "Venta", "Reimprimir tiquetes",
            "Imprimir otra vez el tiquete de una venta ya cobrada. La impresión al cobrar no cuenta." + AskSupervisor),
        new("sales.void", Pos, "Venta", "Devoluciones y anulaciones",
            "Devolver o cambiar productos de una venta ya cobrada y anular apartados." + AskSupervisor),
        new("einvoice.choose", Pos, "Venta", "Elegir si la venta va a la DIAN",
            "Al cobrar, decidir si la venta se envía como documento electrónico o queda como documento POS."),

        // ── Turno y efectivo ─────────────────────────────────────────────
        new("cash.close", Pos, "Turno y efectivo", "Abrir y cerrar el turno",
            "Abrir la caja con la base y cerrarla con el arqueo."),
        new("cash.movements", Pos, "Turno y efectivo", "Entradas y salidas de efectivo",
            "Registrar dinero que entra o sale de la caja sin ser una venta (sencillo, pago de un domicilio). El cajón se abre al registrarlas." + AskSupervisor),
        new("cash.over-expected", Pos, "Turno y efectivo", "Sacar más efectivo del que hay",
            "Registrar una salida mayor que el efectivo que debería haber en el turno." + AskSupervisor),
        new("cash.report-x", Pos, "Turno y efectivo", "Ver el informe X",
            "Consultar en cualquier momento las ventas, los medios de pago y el efectivo del turno abierto, sin cerrarlo."),
        new("cash.view-expected", Pos, "Turno y efectivo", "Ver el efectivo esperado al cerrar",
            "Ver cuánto efectivo debería haber y la diferencia del arqueo. Sin este permiso el cajero solo entrega su conteo."),
        new("drawer.open-no-sale", Pos, "Turno y efectivo", "Abrir el cajón sin venta",
            "Abrir el cajón monedero sin cobrar nada, indicando el motivo." + AskSupervisor),

        // ── Restaurante ──────────────────────────────────────────────────
        new("tables.operate", Pos, "Restaurante", "Atender mesas",
            "Abrir cuentas en las mesas, agregar productos, mandar comandas a cocina y pasar la cuenta a la caja."),
        new("tables.void-sent", Pos, "Restaurante", "Anular productos ya enviados a cocina",
            "Quitar de la cuenta un producto que ya salió a cocina o al bar; se imprime la comanda de anulación." + AskSupervisor),
        new("tables.transfer", Pos, "Restaurante", "Cambiar el mesero y traspasar mesas",
            "Pasar una cuenta o todas las mesas de un mesero a otro (cambio de turno, mesero que se va)." + AskSupervisor),
        new("sales.courtesy", Pos, "Restaurante", "Dar cortesías",
            "Dejar un producto en cero como invitación de la casa; sale en el reporte de cortesías." + AskSupervisor),
        new("kitchen.view", Pos, "Restaurante", "Ver la pantalla de cocina",
            "Ver los pedidos que llegan a cada estación y marcarlos como listos."),

        // ── Inventario ───────────────────────────────────────────────────
        new("products.create", Office, "Inventario", "Crear productos",
            "Crear productos nuevos, uno por uno o importándolos desde Excel."),
        new("catalog.manage", Office, "Inventario", "Modificar productos y catálogo",
            "Cambiar productos ya creados (precios, impuestos, combos, variantes, fotos), categorías, marcas, unidades, impuestos, la carta y los modificadores."),
        new("labels.print", Office, "Inventario", "Etiquetas y habladores",
            "Imprimir etiquetas de precio y habladores, y mandar los productos a las balanzas etiquetadoras."),
        new("inventory.manage", Office, "Inventario", "Ingresos y egresos de inventario",
            "Registrar entradas y salidas de mercancía que no son compras ni ventas: ajustes, daños, consumo interno."),
        new("inventory.transfers", Office, "Inventario", "Traslados",
            "Enviar mercancía de una bodega o sucursal a otra y recibirla."),
        new("inventory.receive", Office, "Inventario", "Recibir traslados",
            "Aceptar o rechazar en la sede los traslados que le llegan. Avisa en la caja cuando llega uno."),
        new("inventory.counts", Office, "Inventario", "Conteo físico",
            "Abrir conteos, registrar lo contado y aplicar las diferencias al inventario."),
        new("inventory.production", Office, "Inventario", "Producción por lotes",
            "Transformar insumos en preparaciones: descuenta lo que se gasta y suma lo que se produce."),
        new("inventory.view", Office, "Inventario", "Ver existencias, lotes y kardex",
            "Consultar existencias por bodega, lotes por vencer, series vendidas y el kardex de cada producto, sin mover inventario."),
        new("inventory.other-warehouses", Office, "Inventario", "Ver existencias de otras bodegas",
            "Ver cuánto hay de cada producto en las demás bodegas y sedes, en la caja (Existencias) y en Existencias por bodega, sin ver el kardex, los lotes ni las series."),

        // ── Compras ──────────────────────────────────────────────────────
        new("purchases.receive", Office, "Compras", "Compras recibidas",
            "Registrar la mercancía que llega del proveedor: suma existencias y actualiza el costo."),
        new("purchases.orders", Office, "Compras", "Órdenes de compra",
            "Hacer pedidos a proveedores y consultar el sugerido de compra."),
        new("purchases.returns", Office, "Compras", "Corregir y devolver compras",
            "Corregir una compra registrada, devolver mercancía al proveedor, anular una compra y registrar sus notas crédito."),
        new("purchases.suppliers", Office, "Compras", "Proveedores",
            "Crear y modificar proveedores con sus datos de contacto y plazo de pago."),
        new("purchases.manage", Office, "Compras", "Cuentas por pagar",
            "Ver lo que se debe a cada proveedor y sus vencimientos, y registrar los pagos."),
        new("customers.manage", Office, "Ventas", "Clientes",
            "Crear y modificar clientes con sus datos tributarios, cupo y plazo de crédito, y enviarles campañas."),
        new("sales.quotes", Office, "Ventas", "Cotizaciones",
            "Hacer, consultar y anular cotizaciones, desde la caja o desde el back-office."),
        new("sales.orders", Office, "Ventas", "Pedidos",
            "Hacer, consultar y anular pedidos de clientes, desde la caja o desde el back-office."),
        new("sales.layaways", Office, "Ventas", "Apartados",
            "Apartar mercancía para un cliente, recibir sus abonos y entregarla al terminar de pagar."),
        new("sales.credit", Office, "Ventas", "Cuentas por cobrar",
            "Vender a crédito dentro del cupo del cliente, consultar la cartera y registrar abonos."),
        new("giftcards.manage", Office, "Ventas", "Tarjetas regalo y bonos",
            "Emitir bonos y desactivar tarjetas regalo y bonos. Vender una tarjeta regalo en la caja no lo necesita."),
        new("waiters.manage", Office, "Ventas", "Meseros y pago de propinas",
            "Crear, cambiar y eliminar meseros, asignarles mesas y pagar las propinas desde la caja."),
        new("sellers.manage", Office, "Ventas", "Vendedores y metas",
            "Crear, cambiar y eliminar vendedores o asesores y ponerles su meta de venta de cada mes. Ver cómo va cada uno lo da «Ver reportes»."),
        new("promotions.manage", Office, "Ventas", "Promociones y cupones",
            "Crear y cambiar promociones automáticas, horas felices y cupones de descuento."),

        // ── Reportes y contabilidad ──────────────────────────────────────
        new("reports.view", Office, "Reportes", "Ver reportes",
            "Ventas, productos, impuestos, propinas, turnos de caja, documentos emitidos, el resumen de la exportación contable y el tablero en vivo."),
        new("accounting.export", Office, "Reportes", "Exportar y cerrar la contabilidad",
            "Descargar el Excel para el contador. Si trae un periodo completo (meses ya terminados, con todos los documentos), la contabilidad queda cerrada hasta su último día y lo que se registre después con esas fechas se causa en el primer día abierto."),
        new("rates.edit", Office, "Reportes", "Tasas de cambio",
            "Cargar y corregir a mano la tasa del día de cada moneda. Las correcciones quedan en el historial con el nombre de quien las hizo."),
        new("treasury.manage", Office, "Reportes", "Tesorería",
            "Pagar impuestos y obligaciones (IVA, retenciones, PILA, nómina) desde la caja o el banco, registrar las retenciones que le practicaron al negocio y las consignaciones del datáfono."),

        // ── Nómina ───────────────────────────────────────────────────────
        new("payroll.employees", Office, "Nómina", "Empleados y novedades",
            "Ver y editar los empleados, sus salarios y las novedades de cada periodo."),
        new("payroll.run", Office, "Nómina", "Liquidar y aprobar",
            "Liquidar, aprobar y anular nóminas, primas, cesantías y liquidaciones de contrato."),
        new("payroll.pay", Office, "Nómina", "Pagar la nómina",
            "Registrar el pago de la nómina a los empleados, incluso en efectivo desde la caja."),
        new("payroll.settings", Office, "Nómina", "Parámetros de nómina",
            "Valores del año, entidades, datos del empleador y nómina electrónica."),

        // ── Configuración ────────────────────────────────────────────────
        new("settings.manage", Office, "Configuración", "Configuración del negocio",
            "Datos del negocio, medios de pago, equipos (impresoras, balanzas, cajón), visor del cliente, mensajería, plano del salón y licencia."),
        new("stores.manage", Office, "Configuración", "Sucursales y cajas",
            "Sucursales, bodegas, cajas, listas de precios y medios de pago de cada sucursal."),
        new("einvoice.manage", Office, "Configuración", "Facturación electrónica",
            "Configurar el proveedor de facturación electrónica, los rangos autorizados por la DIAN y reenviar documentos rechazados."),
        new("backup.run", Office, "Configuración", "Copias de seguridad",
            "Hacer copias de seguridad de la base de datos y elegir dónde se guardan."),
        new("data.reset", Office, "Configuración", "Vaciar datos",
            "Borrar de una vez las ventas, compras, inventario, clientes, proveedores, nómina o contabilidad (por ejemplo, después de las pruebas). Antes se hace un respaldo y se pide el PIN."),
        new("training.manage", Office, "Configuración", "Modo capacitación",
            "Iniciar y terminar el modo capacitación: toda la tienda practica sobre una copia de los datos y al terminar lo practicado se borra."),

        // ── Usuarios y seguridad ─────────────────────────────────────────
        new("users.manage", Office, "Usuarios y seguridad", "Usuarios",
            "Crear usuarios, asignarles rol, PIN y huella, y desactivarlos."),
        new("roles.manage", Office, "Usuarios y seguridad", "Roles y permisos",
            "Crear roles y decidir qué puede hacer cada uno."),
        new("remote.access", Office, "Usuarios y seguridad", "Entrar desde Internet",
            "Ingresar desde fuera del local por la dirección de Acceso desde Internet. La primera vez, un administrador autoriza el celular o computador desde el que entra."),
        new("integrations.manage", Office, "Usuarios y seguridad", "Integraciones de terceros",
            "Crear las llaves con que otros sistemas (tienda en línea, ERP) consultan y mueven el inventario, decidir qué pueden hacer y revocarlas."),
        new("audit.view", Office, "Usuarios y seguridad", "Ver la bitácora",
            "Consultar quién hizo qué y cuándo, incluidas las autorizaciones de supervisor."),
        new("antifraud.view", Office, "Usuarios y seguridad", "Consultar antifraude",
            "Ver lo que se borró o anuló en la caja y las mesas (productos quitados, ventas vaciadas, platos anulados, precuentas), quién lo hizo, quién lo autorizó y las alertas de posible fraude. Si alguien da o quita este permiso a un rol, se avisa al dueño."),
    ];

    /// <summary>
    /// Built from Entries during type initialisation, with each entry stored under its Key. It must
    /// stay below Entries. Static initialisers run in textual order, so if this line came first,
    /// Entries would still be null, ToDictionary would throw, and the type would fail to
    /// initialise. After that failure, every later use of PermissionCatalog throws as well. A
    /// duplicate key also throws here, with the same effect.
    /// </summary>
    private static readonly Dictionary<string, Entry> ByKey = Entries.ToDictionary(e => e.Key);

    /// <summary>
    /// One catalog row. Key is the string that Find and Describe look up and ModuleOf matches. Area
    /// holds Pos or Office, and Group is the heading inside that area. Name is the short label
    /// Describe returns, and Help is the longer explanation. As a record it compares by value, so
    /// two entries with the same five strings are equal even if they are separate instances.
    /// </summary>
    public sealed record Entry(string Key, string Area, string Group, string Name, string Help);
}
