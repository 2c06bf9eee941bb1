/*
 * Reads and writes length-prefixed frames on a stream, where each frame is a four-byte
 * little-endian body length followed by that many body bytes. ReadFrameAsync reads the header and
 * then the body through ReadExactAsync. WriteFrameAsync sends the header and body together under a
 * lock that the caller supplies.
 */
using System.Buffers.Binary;

namespace SwissRealtimeServer.Protocol;

internal static class FrameIO
{
    private const int MaxFrameLength = 16 * 1024 * 1024;

    public static async Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken token)
    {
        var header = new byte[4];
        if (!await ReadExactAsync(stream, header, token))
            return null;

        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // The length is checked before the body buffer is allocated, so a bad header cannot
        // request an array larger than 16 MiB.
        if (length <= 0 || length > MaxFrameLength)
            throw new InvalidDataException($"Invalid frame length {length}");

        var body = new byte[length];
        if (!await ReadExactAsync(stream, body, token))
            return null;

        return body;
    }

    public static async Task WriteFrameAsync(Stream stream, byte[] body, SemaphoreSlim writeLock, CancellationToken token)
    {
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        // The lock is held across the header, body and flush, so frames from concurrent writers
        // cannot interleave.
        await writeLock.WaitAsync(token);
        try
        {
            await stream.WriteAsync(header, token);
            await stream.WriteAsync(body, token);
            await stream.FlushAsync(token);
        }
        finally
        {
            writeLock.Release();
        }
    }

    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken token)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var r = await stream.ReadAsync(buffer.AsMemory(read, buffer.Length - read), token);
            // A zero-byte read means the stream has ended, so a cut-off header or body returns
            // false, and the caller gets null.
            if (r == 0)
                return false;
            read += r;
        }

        return true;
    }
}
