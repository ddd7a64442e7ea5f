using System.Buffers.Binary;
using System.Text;

namespace Lanverex.Infrastructure.Backup;

/// <summary>
/// Contenido (antes de cifrar) de un respaldo local: una marca, las llaves del servidor, los archivos
/// subidos (zip, puede faltar) y, hasta el final, el volcado de pg_dump. Las longitudes van en
/// big-endian; el volcado va último porque su largo no se conoce hasta que pg_dump termina.
/// Un contenido sin la marca es un volcado solo, de versiones anteriores.
/// </summary>
public static class LocalBackupFormat
{
    private static readonly byte[] Magic = "LVXRESP1"u8.ToArray();

    /// <summary>Flujo de lectura con las llaves, los archivos (si hay) y el volcado, en ese orden.</summary>
    public static Stream WithKeys(string keys, Stream dump, Stream? files)
    {
        var keyBytes = Encoding.UTF8.GetBytes(keys);
        var filesLength = files?.Length ?? 0;
        var header = new byte[Magic.Length + 4 + keyBytes.Length + 8];
        Magic.CopyTo(header, 0);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(Magic.Length), keyBytes.Length);
        keyBytes.CopyTo(header, Magic.Length + 4);
        BinaryPrimitives.WriteInt64BigEndian(header.AsSpan(Magic.Length + 4 + keyBytes.Length), filesLength);
        return new Joined([new MemoryStream(header), .. files is null ? Array.Empty<Stream>() : [files], dump]);
    }

    /// <summary>
    /// Flujo de escritura que recibe el contenido descifrado: guarda las llaves, pasa los archivos a
    /// <paramref name="files"/> (si es null se descartan) y el volcado a <paramref name="dump"/>.
    /// </summary>
    public static KeySplitter SplitKeys(Stream dump, Stream? files = null) => new(dump, files);

    public sealed class KeySplitter(Stream dump, Stream? files) : Stream
    {
        private readonly MemoryStream head = new();
        private int keyLength = -1;
        private long filesLeft = -1;
        private bool passThrough;

        /// <summary>Las llaves del servidor que traía el respaldo; null si no traía.</summary>
        public string? Keys { get; private set; }

        /// <summary>Si el respaldo traía archivos subidos.</summary>
        public bool HasFiles { get; private set; }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            while (buffer.Length > 0)
            {
                if (passThrough)
                {
                    dump.Write(buffer);
                    return;
                }
                if (filesLeft > 0)
                {
                    var take = (int)Math.Min(filesLeft, buffer.Length);
                    files?.Write(buffer[..take]);
                    filesLeft -= take;
                    buffer = buffer[take..];
                    if (filesLeft == 0) passThrough = true;
                    continue;
                }
                // Cabecera: se junta byte a byte lo justo para leer cada campo.
                var need = keyLength < 0 ? Magic.Length + 4 : Magic.Length + 4 + keyLength + 8;
                var chunk = (int)Math.Min(need - head.Length, buffer.Length);
                head.Write(buffer[..chunk]);
                buffer = buffer[chunk..];
                if (head.Length < need) return;
                var bytes = head.GetBuffer().AsSpan(0, (int)head.Length);
                if (keyLength < 0)
                {
                    if (!bytes[..Magic.Length].SequenceEqual(Magic))
                    {
                        // Sin marca: todo es volcado.
                        passThrough = true;
                        dump.Write(bytes);
                        continue;
                    }
                    keyLength = BinaryPrimitives.ReadInt32BigEndian(bytes[Magic.Length..]);
                    continue;
                }
                Keys = Encoding.UTF8.GetString(bytes.Slice(Magic.Length + 4, keyLength));
                filesLeft = BinaryPrimitives.ReadInt64BigEndian(bytes[(Magic.Length + 4 + keyLength)..]);
                HasFiles = filesLeft > 0;
                if (filesLeft == 0) passThrough = true;
            }
        }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            Write(buffer.Span);
            return ValueTask.CompletedTask;
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

        public override void Flush()
        {
            dump.Flush();
            files?.Flush();
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>Lee varios flujos uno tras otro.</summary>
    private sealed class Joined(Stream[] parts) : Stream
    {
        private int current;

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            while (current < parts.Length)
            {
                var n = parts[current].Read(buffer);
                if (n > 0) return n;
                current++;
            }
            return 0;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            while (current < parts.Length)
            {
                var n = await parts[current].ReadAsync(buffer, ct);
                if (n > 0) return n;
                current++;
            }
            return 0;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
