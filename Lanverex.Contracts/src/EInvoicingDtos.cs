namespace Lanverex.Contracts;

// Configuración de la facturación electrónica con la que la empresa le habla a su proveedor de la DIAN. La contraseña
// no se devuelve: solo se indica si ya está guardada.
public sealed record EInvoiceSettingsDto(
    EProvider Provider,               // proveedor que emite los documentos.
    EEnvironment Environment,         // ambiente: pruebas o producción.
    string Username,                  // nombre de usuario en el proveedor; vacío si todavía no se entregó.
    bool HasSecret,                   // ¿ya se guardó la contraseña? La respuesta nunca trae la contraseña.
    string? ProviderKey,              // llave que identifica al cliente en el proveedor; vacía si todavía no se entregó.
    string Endpoint,                  // dirección del servicio del proveedor.
    bool AutoEmail,                   // ¿mandar la factura electrónica por correo al cliente apenas la acepta la DIAN?
    bool DemoAvailable = false,       // ¿hay datos de prueba disponibles para probar la integración?
    bool OnlyElectronic = false,      // ¿la venta en tienda solo se factura electrónicamente, sin recurrir a la tirilla?
    EEmailSender EmailSender = EEmailSender.Provider);  // quién manda el correo con la factura: el proveedor o la plataforma.

// Lo que ve el dueño en la pantalla de facturación electrónica: si el módulo está encendido, si tiene todo listo para facturar,
// con qué se emite y cuántos documentos quedaron pendientes o rechazados.
public sealed record EInvoiceStatusDto(
    bool ModuleEnabled,               // el dueño encendió la facturación electrónica.
    bool Ready,                       // tiene todo listo para emitir.
    EProvider Provider,               // proveedor que se usaría para emitir.
    EEnvironment Environment,         // ambiente con el que se emitiría (pruebas o producción).
    string? NotReadyReason,           // por qué no está lista, en español; null si lo está.
    bool PosRangeAvailable,           // hay un rango de numeración electrónica POS disponible para facturar.
    bool InvoiceRangeAvailable,       // hay un rango de numeración de factura electrónica disponible para facturar.
    int Pending,                      // facturas electrónicas que todavía se están enviando.
    int Rejected,                     // facturas que la DIAN rechazó y necesitan corrección.
    IReadOnlyList<string> Alerts,     // avisos para el dueño.
    bool RegisterSendsByDefault = false,  // ¿la venta de tienda trae marcada por defecto la casilla «Facturar electrónicamente»?
    bool OnlyElectronic = false);         // ¿la venta de tienda solo se factura electrónicamente, sin recurrir a la tirilla?
