/*
 * Frames messages on a stream with a one-byte length prefix: the send method writes that byte,
 * then the payload, then flushes; the read method reads the byte, then loops until exactly that
 * many payload bytes arrive.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RokuRemoteApp.Services
{
    /// <summary>
    /// Extension methods for Stream class
    /// </summary>
    internal static class SslStreamExtensions
    {
        public static async Task SendMessageAsync(this Stream networkStream, byte[] messageBytes, CancellationToken token)
        {
            int msgLength = messageBytes.Length;
            // The cast keeps only the low 8 bits, so payloads must stay at 255 bytes or fewer; a
            // 300-byte message would announce 44.
            byte[] lengthByte = new byte[] { (byte)msgLength };

            await networkStream.WriteAsync(lengthByte, 0, lengthByte.Length, token);
            await networkStream.WriteAsync(messageBytes, 0, msgLength, token);
            await networkStream.FlushAsync(token);
        }

        public static async Task<byte[]> ReadBytesAsync(this Stream networkStream, int count, CancellationToken token)
        {
            byte[] byteResults = new byte[count];
            int readCount = 0;

            while (readCount < count)
            {
                int leftToRead = count - readCount;
                // A read may return fewer bytes than asked, so each pass fills from readCount
                // onward.
                int read = await networkStream.ReadAsync(byteResults, readCount, leftToRead, token);

                // ReadAsync returns 0 only at end of stream, so without this check the loop would
                // never end.
                if (read == 0) throw new Exception("Lost Connection during read");

                readCount += read;
            }

            return byteResults;
        }

        public static async Task<byte[]> ReadMessageAsync(this Stream networkStream, CancellationToken token)
        {
            byte[] bytelength = await networkStream.ReadBytesAsync(1, token);
            // A length byte of 0 returns an empty array without reading.
            return await networkStream.ReadBytesAsync(bytelength[0], token);
        }
    }
}
