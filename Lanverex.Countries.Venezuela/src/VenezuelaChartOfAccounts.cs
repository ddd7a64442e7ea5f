using Lanverex.Domain.Accounting;

namespace Lanverex.Countries.Venezuela;

/// <summary>
/// Sembradora del plan de cuentas para negocios de Venezuela.
/// </summary>
public static class VenezuelaChartOfAccounts
{
    /// <summary>
    /// D stands for AccountNature.Debit, the debit nature. The alias exists only so each tuple in
    /// Accounts fits on one short line. Nature is set on every entry and is not taken from the
    /// parent number or the first digit. Several children run against their group: 1592 is credit
    /// inside the debit group 15, 240810 is debit under the credit account 2408, 3610 and 361005
    /// are debit inside equity, and 4175 and 417505 are debit inside income. So a new entry needs
    /// its own nature chosen, and code reading this list should use the Nature field rather than
    /// work it out from the number.
    /// </summary>
    private const AccountNature D = AccountNature.Debit;
    /// <summary>
    /// C stands for AccountNature.Credit, the credit nature. Account numbers are strings whose
    /// prefix names the parent. One digit is the class, two digits the group, four the account, six
    /// the subaccount and eight a further level. For example, "13809501" sits under "138095",
    /// "1380", "13" and "1". Some groups go straight from two digits to six, such as "25" to
    /// "250505", so a parent is not always the number with its last two digits dropped. A tree
    /// built from this list should find each parent by the longest listed prefix.
    /// </summary>
    private const AccountNature C = AccountNature.Credit;

    /// <summary>
    /// Todas las cuentas que el negocio siembra al activarse. Los niveles intermedios
    /// se incluyen porque el plan de cuentas es un árbol entero.
    /// </summary>
    public static IReadOnlyList<(string Number, string Name, AccountNature Nature)> Accounts { get; } =
    [
        // 1 — Activo
        ("1", "Activo", D),

        ("11", "Efectivo y equivalentes de efectivo", D),
        ("1105", "Caja", D),
        ("110505", "Caja principal en bolívares", D),
        ("110510", "Caja chica", D),
        ("110520", "Caja en divisas", D),
        ("1110", "Bancos", D),
        ("111005", "Bancos nacionales en bolívares", D),
        ("111020", "Bancos y custodias en divisas", D),

        ("13", "Cuentas por cobrar", D),
        ("1305", "Clientes", D),
        ("130505", "Clientes nacionales", D),
        ("1330", "Anticipos", D),
        ("133005", "Anticipos a proveedores", D),
        ("133015", "Anticipos a trabajadores", D),
        ("1355", "Anticipos de impuestos y retenciones a favor", D),
        ("135515", "ISLR retenido por clientes", D),
        ("135517", "IVA retenido por clientes", D),
        ("135518", "Otras retenciones a favor", D),
        ("1365", "Cuentas por cobrar a trabajadores", D),
        ("136530", "Faltantes de caja por cobrar", D),
        ("136595", "Préstamos a trabajadores", D),
        ("1380", "Deudores varios", D),
        ("138095", "Cobros por otros medios de pago", D),
        ("13809501", "Mercancía prestada", D),
        ("13809502", "Ventas con tarjeta por acreditar", D),

        ("14", "Inventarios", D),
        ("1435", "Mercancías", D),
        ("143505", "Mercancía para la venta", D),

        ("15", "Propiedad, planta y equipo", D),
        ("1524", "Mobiliario y equipo de oficina", D),
        ("1528", "Equipos de computación", D),
        ("1592", "Depreciación acumulada", C),

        // 2 — Pasivo
        ("2", "Pasivo", C),

        ("22", "Proveedores", C),
        ("2205", "Proveedores", C),
        ("220505", "Proveedores nacionales", C),
        ("220510", "Proveedores del exterior", C),

        ("23", "Cuentas por pagar", C),
        ("2365", "Retenciones de ISLR por enterar", C),
        ("236505", "Retenciones de ISLR a trabajadores", C),
        ("236540", "Retenciones de ISLR a proveedores", C),
        ("236575", "Otras retenciones por enterar", C),
        ("2367", "Retenciones de IVA por enterar", C),
        ("236701", "Retenciones de IVA a proveedores", C),
        ("2368", "Retenciones municipales por enterar", C),
        ("236801", "Retenciones de actividades económicas", C),
        ("2370", "Aportes por pagar", C),
        ("237005", "IVSS por pagar", C),
        ("237006", "Régimen prestacional de empleo por pagar", C),
        ("237010", "FAOV e INCES por pagar", C),
        ("2380", "Acreedores varios", C),
        ("238030", "Fondos de pensiones por pagar", C),
        ("238095", "Otras deducciones por pagar", C),

        ("24", "Impuestos por pagar", C),
        ("2408", "Impuesto al valor agregado", C),
        ("240805", "IVA débito fiscal", C),
        ("240810", "IVA crédito fiscal", D),
        ("2464", "Otros impuestos", C),
        ("246405", "Impuestos municipales por pagar", C),
        ("246410", "IGTF por pagar", C),
        ("2495", "Otros impuestos al consumo", C),
        ("249505", "Otros impuestos al consumo por pagar", C),

        ("25", "Obligaciones laborales", C),
        ("250505", "Sueldos por pagar", C),
        ("251005", "Garantía de prestaciones sociales", C),
        ("251505", "Intereses sobre prestaciones sociales", C),
        ("252005", "Utilidades por pagar", C),
        ("252505", "Vacaciones por pagar", C),

        ("27", "Ingresos diferidos", C),
        ("2705", "Ingresos recibidos por anticipado", C),
        ("270595", "Tarjetas regalo por redimir", C),

        ("28", "Otros pasivos", C),
        ("2805", "Anticipos de clientes", C),
        ("280505", "Anticipos de clientes y saldos a favor", C),
        ("280510", "Apartados de clientes", C),
        ("2815", "Ingresos recibidos para terceros", C),
        ("281505", "Propinas por pagar", C),
        ("281595", "Puntos por redimir", C),

        // 3 — Patrimonio
        ("3", "Patrimonio", C),
        ("31", "Capital social", C),
        ("3105", "Capital suscrito y pagado", C),
        ("310505", "Capital social", C),
        ("36", "Resultados del ejercicio", C),
        ("3605", "Utilidad del ejercicio", C),
        ("360505", "Utilidad del ejercicio", C),
        ("3610", "Pérdida del ejercicio", D),
        ("361005", "Pérdida del ejercicio", D),
        ("37", "Resultados acumulados", C),
        ("3705", "Utilidades no distribuidas", C),
        ("370505", "Resultados acumulados", C),

        // 4 — Ingresos
        ("4", "Ingresos", C),

        ("41", "Ingresos operacionales", C),
        ("4135", "Ventas de mercancías", C),
        ("413595", "Ventas de mercancías", C),
        ("41359501", "Otros ingresos por ventas", C),
        ("4175", "Devoluciones en ventas", D),
        ("417505", "Devoluciones en ventas", D),

        ("42", "Ingresos no operacionales", C),
        ("4210", "Ingresos financieros", C),
        ("421040", "Descuentos de proveedores", C),
        ("4220", "Diferencial cambiario", C),
        ("422005", "Ganancia por diferencial cambiario", C),
        ("4295", "Ingresos diversos", C),
        ("429505", "Aprovechamientos", C),
        ("429553", "Sobrantes de caja", C),
        ("429581", "Ajustes por redondeo", C),
        ("42959501", "Sobrantes de inventario", C),

        // 5 — Gastos
        ("5", "Gastos", D),

        ("51", "Gastos de administración", D),
        ("5105", "Gastos de personal", D),
        ("510506", "Sueldos y salarios", D),
        ("510515", "Horas extras", D),
        ("510518", "Comisiones", D),
        ("510524", "Reposos médicos", D),
        ("510527", "Bono de alimentación", D),
        ("510530", "Prestaciones sociales", D),
        ("510533", "Intereses sobre prestaciones", D),
        ("510536", "Utilidades", D),
        ("510539", "Vacaciones y bono vacacional", D),
        ("510548", "Bonificaciones", D),
        ("510560", "Indemnizaciones", D),
        ("510568", "Aporte patronal régimen prestacional de empleo", D),
        ("510569", "Aporte patronal IVSS", D),
        ("510570", "Aporte patronal de pensiones", D),
        ("510572", "Aporte patronal FAOV", D),
        ("510575", "Aporte patronal INCES", D),
        ("510578", "Otros aportes patronales", D),
        ("5195", "Gastos diversos", D),
        ("51959501", "Consumo interno de mercancía", D),

        ("52", "Gastos de ventas", D),
        ("5235", "Servicios", D),
        ("523550", "Fletes y transporte", D),
        ("523560", "Publicidad y promociones", D),
        ("5295", "Gastos diversos de ventas", D),
        ("529595", "Gastos menores pagados por caja", D),
        ("52959501", "Pérdidas de inventario", D),

        ("53", "Gastos no operacionales", D),
        ("5305", "Gastos financieros", D),
        ("530515", "Comisiones bancarias y de punto de venta", D),
        ("530520", "IGTF pagado", D),
        ("530525", "Pérdida por diferencial cambiario", D),
        ("5315", "Gastos extraordinarios", D),
        ("531520", "Impuestos asumidos", D),

        // 6 — Costos de ventas
        ("6", "Costos de ventas", D),
        ("61", "Costo de ventas", D),
        ("6135", "Costo de mercancías vendidas", D),
        ("613595", "Costo de la mercancía vendida", D),
    ];
}
