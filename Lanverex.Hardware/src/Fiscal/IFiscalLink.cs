namespace Lanverex.Hardware.Fiscal;

/// <summary>Enlace de bytes con la impresora fiscal, abierto por una operación.</summary>
public interface IFiscalLink : IDisposable
{
    void Write(byte[] data);

    /// <summary>El siguiente byte recibido, o -1 si no llegó nada en <paramref name="timeoutMs"/>.</summary>
    int ReadByte(int timeoutMs);
}
