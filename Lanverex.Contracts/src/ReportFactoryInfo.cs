namespace Lanverex.Contracts;

/// <summary>
/// Trazabilidad de fábrica de un diseño: la clave de la fábrica con la que se construyó,
/// la versión de esa fábrica, si el diseño fue modificado (Modified) y si hay una versión
/// más nueva (UpdateAvailable). No forma parte del layout. <c>null</c> en los DTOs = desconocido.
/// </summary>
public sealed record ReportFactoryInfo(string Key, int Version, bool Modified, bool UpdateAvailable);
