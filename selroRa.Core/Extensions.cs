/*
 * Stream extensions that read an exact byte count, looping because Stream.Read may return fewer
 * bytes than asked, and throwing EndOfStreamException when the stream ends early.
 */
using System.IO;

namespace selroRa.Core
{
    internal static class Extensions
    {
        public static byte[] ReadBytesOrThrow(this Stream stream)
        {
            // Uses the full length, not the bytes remaining, so a stream not at position zero
            // throws.
            var count = (int)stream.Length;
            return stream.ReadBytesOrThrow(count);
        }

        public static byte[] ReadBytesOrThrow(this Stream stream, int count)
        {
            var buffer = new byte[count];

            while (count > 0)
            {
                int bytesRead = stream.Read(buffer, buffer.Length - count, count);

                if (bytesRead == 0)
                    throw new EndOfStreamException(string.Format("End of stream reached while {0} bytes more expected.", count));

                count -= bytesRead;
            }

            return buffer;
        }
    }
}
