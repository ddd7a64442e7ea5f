namespace Lanverex.Hardware;

/// <summary>Un camino de bytes hasta la impresora (red, serie, spooler, puente o simulación).</summary>
internal interface ITransport
{
    /// <summary>Envía los bytes tal cual; un fallo sale como excepción.</summary>
    Task SendAsync(byte[] data, CancellationToken ct);

    /// <summary>Manda una consulta y devuelve <paramref name="expected"/> bytes de respuesta, o null si no hubo.</summary>
    Task<byte[]?> QueryAsync(byte[] query, int expected, CancellationToken ct);
}
