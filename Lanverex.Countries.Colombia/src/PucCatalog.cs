/*
 * Publishes a fixed, read-only table of chart-of-accounts entries as (Code, Name, Nature) tuples,
 * built once by a collection expression in a static property initializer. There is no lookup or
 * validation logic here: consumers scan the list themselves. The code, not the name, is the
 * distinguishing field, since generic names such as "Otros" recur under several parents. The
 * hierarchy is implied only by string prefixes (for example "110505" sits under "1105", "11" and
 * "1"), and the table is written in code order, so each parent appears before its sub-accounts.
 * Nature is stored per entry rather than derived from the leading digit, so callers must read it
 * from the tuple.
 */
using Lanverex.Domain.Accounting;

namespace Lanverex.Countries.Colombia;

/// <summary>
/// Plan Único de Cuentas (PUC) de Colombia, versión líquida (comercio al por
/// menor / restaurante). La jerarquía tiene cinco niveles: clase (1 dígito),
/// grupo (2), cuenta (4), subcuenta (6) y auxiliar (8). Cada cuenta sembrada
/// trae ahora su <b>naturaleza contable</b> (débito o crédito): el contador de
/// un mostrador no sabe qué cuenta "credita" o "debita" en cada asiento
/// automático, así que la naturaleza vive aquí y el generador de asientos solo
/// la aplica. Las claves y los nombres se reutilizan sin cambios respecto a la
/// versión anterior solo-nombre, para no romper la convergencia de la capa de
/// reglas.
/// </summary>
public static class PucCatalog
{
    /// <summary>
    /// Short aliases that keep every row of the table on one aligned line. Because they are const,
    /// their values are fixed at compile time and inlined into the Accounts initializer, so field
    /// initialization order cannot leave them unset. Nature does not follow the class digit: "4175"
    /// (sales returns) sits in class 4 yet uses D, and "3610" (loss for the year) sits in class 3
    /// yet also uses D.
    /// </summary>
    private const AccountNature D = AccountNature.Debit, C = AccountNature.Credit;

    /// <summary>
    /// 158 cuentas sembradas: clases 1 a 6 (no 7–9 por ahora). Autoritativo
    /// para esta versión; una siembra con más apertura deberá extenderlo
    /// conservando los nombres.
    /// </summary>
    public static IReadOnlyList<(string Code, string Name, AccountNature Nature)> Accounts { get; } =
[
    ("1",          "Activo",                                               D),
    ("11",         "Disponible",                                           D),
    ("1105",       "Caja",                                                 D),
    ("110505",     "Caja general",                                         D),
    ("110510",     "Cajas menores",                                        D),
    ("1110",       "Bancos",                                               D),
    ("111005",     "Moneda nacional",                                      D),
    ("13",         "Deudores",                                             D),
    ("1305",       "Clientes",                                             D),
    ("130505",     "Nacionales",                                           D),
    ("1330",       "Anticipos y avances",                                  D),
    ("133005",     "A proveedores",                                        D),
    ("133015",     "A trabajadores",                                       D),
    ("1355",       "Anticipo de impuestos y contribuciones o saldos a favor", D),
    ("135515",     "Retención en la fuente",                               D),
    ("135517",     "Impuesto a las ventas retenido",                       D),
    ("135518",     "Impuesto de industria y comercio retenido",            D),
    // Cuentas por cobrar a trabajadores — fuera del grupo 1330 de anticipos:
    // allí caen faltantes del mostrador por cobrarle a la cajera.
    ("1365",       "Cuentas por cobrar a trabajadores",                    D),
    ("136530",     "Responsabilidades (faltantes de caja)",                D),
    ("136595",     "Otros",                                                D),
    ("1380",       "Deudores varios",                                      D),
    ("138095",     "Otros",                                                D),
    ("13809501",   "Mercancía prestada",                                   D),
    ("13809502",   "Tarjetas por cobrar (datáfono)",                       D),
    ("14",         "Inventarios",                                          D),
    ("1405",       "Materias primas",                                      D),
    ("140505",     "Materias primas",                                      D),
    ("1430",       "Productos terminados",                                 D),
    ("143005",     "Productos manufacturados",                             D),
    ("1435",       "Mercancías no fabricadas por la empresa",              D),
    ("143505",     "Mercancías no fabricadas por la empresa",              D),
    ("15",         "Propiedades, planta y equipo",                         D),
    ("2",          "Pasivo",                                               C),
    ("22",         "Proveedores",                                          C),
    ("2205",       "Nacionales",                                           C),
    ("220505",     "Proveedores nacionales",                               C),
    ("23",         "Cuentas por pagar",                                    C),
    ("2335",       "Costos y gastos por pagar",                            C),
    ("233595",     "Otros",                                                C),
    ("2365",       "Retención en la fuente",                               C),
    ("236505",     "Salarios y pagos laborales",                           C),
    ("236525",     "Servicios",                                            C),
    ("236540",     "Compras",                                              C),
    ("236575",     "Autorretenciones",                                     C),
    ("2367",       "Impuesto a las ventas retenido",                       C),
    ("236701",     "Impuesto a las ventas retenido",                       C),
    ("2368",       "Impuesto de industria y comercio retenido",            C),
    ("236801",     "Impuesto de industria y comercio retenido",            C),
    ("2370",       "Retenciones y aportes de nómina",                      C),
    ("237005",     "Aportes a entidades promotoras de salud (EPS)",        C),
    ("237006",     "Aportes a administradoras de riesgos laborales (ARL)", C),
    ("237010",     "Aportes parafiscales (ICBF, SENA, caja de compensación)", C),
    ("2380",       "Acreedores varios",                                    C),
    ("238030",     "Fondos de cesantías y/o pensiones",                    C),
    ("238095",     "Otros",                                                C),
    ("24",         "Impuestos, gravámenes y tasas",                        C),
    ("2408",       "Impuesto sobre las ventas por pagar",                  C),
    ("240805",     "IVA generado en ventas",                               C),
    ("240810",     "IVA descontable en compras",                           C),
    ("2464",       "De licores, cervezas y cigarrillos",                   C),
    ("246405",     "Impuesto al consumo de licores (ICL)",                 C),
    ("2495",       "Otros",                                                C),
    ("249505",     "Impuesto nacional al consumo (INC)",                   C),
    ("249595",     "Otros impuestos",                                      C),
    ("25",         "Obligaciones laborales",                               C),
    ("2505",       "Salarios por pagar",                                   C),
    ("250505",     "Salarios por pagar",                                   C),
    ("2510",       "Cesantías consolidadas",                               C),
    ("251005",     "Cesantías",                                            C),
    ("2515",       "Intereses sobre cesantías",                            C),
    ("251505",     "Intereses sobre cesantías",                            C),
    ("2520",       "Prima de servicios",                                   C),
    ("252005",     "Prima de servicios",                                   C),
    ("2525",       "Vacaciones consolidadas",                              C),
    ("252505",     "Vacaciones",                                           C),
    ("27",         "Diferidos",                                            C),
    ("2705",       "Ingresos recibidos por anticipado",                    C),
    ("270595",     "Bonos y tarjetas regalo por redimir",                  C),
    ("28",         "Otros pasivos",                                        C),
    ("2805",       "Anticipos y avances recibidos",                        C),
    ("280505",     "De clientes",                                          C),
    ("280510",     "Apartados de clientes",                                C),
    ("2815",       "Ingresos recibidos para terceros",                     C),
    ("281505",     "Propinas para el personal",                            C),
    ("281595",     "Puntos de clientes por redimir",                       C),
    ("3",          "Patrimonio",                                           C),
    ("31",         "Capital social",                                       C),
    ("36",         "Resultados del ejercicio",                             C),
    ("3605",       "Utilidad del ejercicio",                               C),
    ("360505",     "Utilidad del ejercicio",                               C),
    ("3610",       "Pérdida del ejercicio",                                D),
    ("361005",     "Pérdida del ejercicio",                                D),
    ("37",         "Resultados de ejercicios anteriores",                  C),
    ("3705",       "Utilidades acumuladas",                                C),
    ("370505",     "Utilidades acumuladas (saldos iniciales)",             C),
    ("4",          "Ingresos",                                             C),
    ("41",         "Operacionales",                                        C),
    ("4135",       "Comercio al por mayor y al por menor",                 C),
    ("413595",     "Venta de otros productos",                             C),
    ("41359501",   "Ingreso por ICL de licores vendidos",                  C),
    ("4175",       "Devoluciones en ventas (DB)",                          D),
    ("417505",     "Devoluciones en ventas",                               D),
    ("42",         "No operacionales",                                     C),
    ("4210",       "Financieros",                                          C),
    // Descuento comercial recibido (nota crédito de un PROVEEDOR por haberle
    // comprado mucho o rápido) — NO es igual al 530515 "Comisiones" (costo de
    // la plataforma de pagos por procesar un cobro PROPIO de un cliente). Son
    // abonos que LLEGAN: cuenta de ingreso, nunca mezclados con gastos aunque
    // la intuición diga "descuento".
    ("421040",     "Descuentos comerciales condicionados",                 C),
    ("4250",       "Recuperaciones",                                       C),
    ("425050",     "Reintegro de otros costos y gastos",                   C),
    ("4295",       "Diversos",                                             C),
    ("429505",     "Aprovechamientos",                                     C),
    ("429553",     "Sobrantes de caja",                                    C),
    ("429581",     "Ajuste al peso",                                       C),
    ("429595",     "Otros",                                                C),
    ("42959501",   "Sobrantes de inventario",                              C),
    ("5",          "Gastos",                                               D),
    ("51",         "Operacionales de administración",                      D),
    ("5105",       "Gastos de personal",                                   D),
    ("510506",     "Sueldos",                                              D),
    ("510515",     "Horas extras y recargos",                              D),
    ("510518",     "Comisiones",                                           D),
    ("510524",     "Incapacidades",                                        D),
    ("510527",     "Auxilio de transporte",                                D),
    ("510530",     "Cesantías",                                            D),
    ("510533",     "Intereses sobre cesantías",                            D),
    ("510536",     "Prima de servicios",                                   D),
    ("510539",     "Vacaciones",                                           D),
    ("510548",     "Bonificaciones",                                       D),
    ("510560",     "Indemnizaciones laborales",                            D),
    ("510568",     "Aportes a administradoras de riesgos laborales",       D),
    ("510569",     "Aportes a entidades promotoras de salud",              D),
    ("510570",     "Aportes a fondos de pensiones",                        D),
    ("510572",     "Aportes cajas de compensación familiar",               D),
    ("510575",     "Aportes ICBF",                                         D),
    ("510578",     "SENA",                                                 D),
    ("5195",       "Diversos",                                             D),
    ("519525",     "Elementos de aseo y cafetería",                        D),
    ("519530",     "Útiles, papelería y fotocopias",                       D),
    ("519595",     "Otros",                                                D),
    ("51959501",   "Consumo interno de mercancía",                         D),
    ("52",         "Operacionales de ventas",                              D),
    ("5235",       "Servicios",                                            D),
    ("523550",     "Transportes, fletes y acarreos",                       D),
    ("523560",     "Publicidad, propaganda y promoción",                   D),
    ("5295",       "Diversos",                                             D),
    ("529595",     "Otros",                                                D),
    ("52959501",   "Mermas y pérdidas de inventario",                      D),
    ("53",         "No operacionales",                                     D),
    ("5305",       "Financieros",                                          D),
    ("530505",     "Gastos bancarios",                                     D),
    ("530515",     "Comisiones",                                           D),
    ("5315",       "Gastos extraordinarios",                               D),
    ("531520",     "Impuestos asumidos",                                   D),
    ("531595",     "Faltantes de caja",                                    D),
    ("5395",       "Gastos diversos",                                      D),
    ("539520",     "Pérdida de inventarios (merma y daño)",                D),
    ("6",          "Costos de ventas",                                     D),
    ("61",         "Costo de ventas y de prestación de servicios",         D),
    ("6135",       "Comercio al por mayor y al por menor",                 D),
    ("613595",     "Costo de la mercancía vendida",                        D)
];
}
