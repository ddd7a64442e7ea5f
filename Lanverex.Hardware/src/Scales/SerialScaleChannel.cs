/*
 * Opens a scale's serial port from peripheral settings and raises Received with each batch of
 * incoming bytes. Write sends raw commands. The port is opened in the constructor, so construction
 * throws if the port cannot be opened.
 */
using System.IO.Ports;
using Lanverex.Contracts;

namespace Lanverex.Hardware.Scales;

public sealed class SerialScaleChannel : IScaleChannel
{
    private readonly SerialPort _port;

    public SerialScaleChannel(PeripheralSettings s)
    {
        // Data bits are clamped to 5–8, e.g. 9 becomes 8. Any stop-bit value other than 2,
        // including 0, maps to One.
        _port = new SerialPort(s.ScalePort, s.ScaleBaudRate, (Parity)s.ScaleParity,
                               Math.Clamp(s.ScaleDataBits, 5, 8),
                               s.ScaleStopBits == 2 ? StopBits.Two : StopBits.One)
        {
            Handshake = Handshake.None,
            DtrEnable = s.ScaleDtrRts,
            RtsEnable = s.ScaleDtrRts,
            ReadTimeout = 500,
            WriteTimeout = 500,
            ReceivedBytesThreshold = 1,
            ParityReplace = 0,
        };
        _port.DataReceived += OnData;
        _port.Open();
        // Drops bytes that were already buffered before the channel was ready.
        _port.DiscardInBuffer();
    }

    public event Action<byte[]>? Received;

    private void OnData(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            int n = _port.BytesToRead;
            if (n <= 0) return;
            var buf = new byte[n];
            int read = _port.Read(buf, 0, n);
            // A short read is trimmed, e.g. n=6 and read=4 passes buf[..4].
            if (read > 0) Received?.Invoke(read == n ? buf : buf[..read]);
        }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException or TimeoutException) { }
    }

    public void Write(byte[] data) => _port.Write(data, 0, data.Length);

    public void Dispose()
    {
        // Unhooked before disposal so no callback runs against a closed port.
        _port.DataReceived -= OnData;
        try { _port.Dispose(); }
        catch (System.IO.IOException) { }   // instancia ya muerta
    }
}
