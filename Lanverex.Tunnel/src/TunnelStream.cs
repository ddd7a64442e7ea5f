/*
 * Presents a WebSocket as a Stream of raw bytes, so CopyToAsync can pipe it to a local socket in
 * either direction. A receive that began before the stream existed is drained first, together with
 * its buffer. After that, reads go straight to the socket. Each write becomes one binary message.
 * Disposal aborts the socket once and then runs the callback.
 */
using System.Net.WebSockets;

namespace Lanverex.Tunnel;

/// <summary>
/// Expone un WebSocket de relevo como un flujo de bytes crudos.
/// </summary>
public sealed class TunnelStream : Stream
{
    private WebSocket _socket;

    private byte[]? _pendingBuffer;

    private Action? _onDispose;

    /// <param name="pendingRead">Lectura ya empezada al recibir el salto; las que siguen son del flujo.</param>
    /// <param name="pendingBuffer">Buffer de esa lectura, propiedad del flujo.</param>
    /// <param name="onDispose">Corre al cerrarse el flujo.</param>
    public TunnelStream(WebSocket socket, Task<int>? pendingRead = null, byte[]? pendingBuffer = null,
        Action? onDispose = null)
    {
        _socket = socket;
        _pendingBuffer = pendingBuffer;
        _onDispose = onDispose;
        // The receive that was already started. It is cleared on the first ReadAsync, so it is
        // awaited only once.
        _pending = pendingRead;
    }

    public override bool CanRead => true;

    public override bool CanWrite => true;

    public override bool CanSeek => false;

    public override long Length => throw new NotSupportedException();

    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    private Task<int>? _pending;

    // Resto de la primera lectura que aún no se entregó.
    private ReadOnlyMemory<byte> _leftover;

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (_leftover.IsEmpty && _pending is { } pending)
        {
            // It is cleared before the await, so a later call never awaits the same task again,
            // even if this one throws or is cancelled.
            _pending = null;
            var first = await pending.WaitAsync(cancellationToken);
            // A count of zero, such as ReceiveCountAsync returns on close or failure, ends the
            // stream at once.
            if (first <= 0) return 0;
            _leftover = _pendingBuffer.AsMemory(0, first);
        }
        if (!_leftover.IsEmpty)
        {
            // Example: the first receive got 100 bytes and the caller asks for 64. This call
            // returns 64 and leaves 36, and the next call returns those 36 before the socket is
            // read again.
            var take = Math.Min(buffer.Length, _leftover.Length);
            _leftover[..take].CopyTo(buffer);
            _leftover = _leftover[take..];
            return take;
        }
        // Any state other than Open or CloseSent reads as end of stream instead of throwing.
        if (_socket.State is not (WebSocketState.Open or WebSocketState.CloseSent))
            return 0;
        try
        {
            var result = await _socket.ReceiveAsync(buffer, cancellationToken);
            // A Close message counts as end of stream. Message boundaries are not kept, so a
            // message larger than the caller's buffer arrives over several reads.
            return result.MessageType == WebSocketMessageType.Close ? 0 : result.Count;
        }
        catch (WebSocketException)
        {
            // A receive failure looks like a normal end of stream. Write failures, by contrast,
            // are raised as IOException.
            return 0;
        }
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer,
        CancellationToken cancellationToken = default)
    {
        // An empty buffer sends no frame at all.
        if (buffer.IsEmpty) return;
        try
        {
            await _socket.SendAsync(buffer, WebSocketMessageType.Binary, endOfMessage: true, cancellationToken);
        }
        catch (WebSocketException ex)
        {
            throw new IOException("Se cortó la conexión del túnel.", ex);
        }
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public override void Flush()
    {
    }

    /// <summary>
    /// The synchronous Read and Write block on the async paths.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer, offset, count).GetAwaiter().GetResult();

    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer, offset, count).GetAwaiter().GetResult();

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    private int _disposed;

    protected override void Dispose(bool disposing)
    {
        // The exchange makes the abort, the disposal and the callback run once, even when Dispose
        // and DisposeAsync are both called.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _socket.Abort();
            _socket.Dispose();
            _onDispose?.Invoke();
        }
        base.Dispose(disposing);
    }

    public override ValueTask DisposeAsync()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        return ValueTask.CompletedTask;
    }

    /// <summary>Espera un salto y lo copia a <paramref name="buffer"/>; devuelve 0 al cerrarse.</summary>
    public static async Task<int> ReceiveCountAsync(WebSocket socket, byte[] buffer, CancellationToken ct)
    {
        try
        {
            // Cancellation, disposal and socket errors return 0 here instead of throwing, so the
            // task can be passed as pendingRead and simply ends the stream.
            var result = await socket.ReceiveAsync(buffer.AsMemory(), ct);
            return result.MessageType == WebSocketMessageType.Close ? 0 : result.Count;
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            return 0;
        }
    }
}
