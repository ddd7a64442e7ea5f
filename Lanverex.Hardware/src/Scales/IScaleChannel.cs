namespace Lanverex.Hardware.Scales;

/// <summary>Canal de bytes con una balanza de mostrador: lo que llega se avisa por <see cref="Received"/>.</summary>
public interface IScaleChannel : IDisposable
{
    event Action<byte[]>? Received;

    void Write(byte[] data);
}
