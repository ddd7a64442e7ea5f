/*
 * Opens a serial port with even parity, 8 data bits and one stop bit, and offers raw writes and
 * single-byte reads.
 */
using System.IO.Ports;

namespace Lanverex.Hardware.Fiscal;

/// <summary>Enlace serie real: 8 bits, paridad par, 1 bit de parada.</summary>
public sealed class SerialFiscalLink : IFiscalLink
{
    private readonly SerialPort _port;

    public SerialFiscalLink(string portName, int baudRate)
    {
        _port = new SerialPort(portName, baudRate, Parity.Even, 8, StopBits.One)
        {
            WriteTimeout = 3_000,
            ReadTimeout = 3_000,
        };
        _port.Open();
        // Clears leftover input so the first reply read is not mixed with stale bytes.
        _port.DiscardInBuffer();
    }

    public void Write(byte[] data) => _port.Write(data, 0, data.Length);

    public int ReadByte(int timeoutMs)
    {
        // Reset on every call; a timeout returns -1, which callers read as no reply.
        _port.ReadTimeout = timeoutMs;
        try { return _port.ReadByte(); }
        catch (TimeoutException) { return -1; }
    }

    public void Dispose() => _port.Dispose();
}
