using System;

namespace selroRa.Core
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        ///  Search and replace byte-array occurence (whether or not it's fixed-length replacement)
        /// </summary>
        /// <param name="src">The source byte[] array where we will search in</param>
        /// <param name="search">The value to find</param>
        /// <param name="repl">The value to use as replacement</param>
        /// <returns></returns>
        public static byte[] ReplaceBytes(this byte[] src, byte[] search, byte[] repl)
        {
            int index = FindBytes(src, search);

            if (index < 0)
            {
                return src;
            }

            // src of 10, search of 3 at index 4 and repl of 5 give 12 bytes: 4 copied, 5 replaced,
            // then the last 3 at index 9.
            byte[] dst = new byte[src.Length - search.Length + repl.Length];
            Buffer.BlockCopy(src, 0, dst, 0, index);
            Buffer.BlockCopy(repl, 0, dst, index, repl.Length);
            Buffer.BlockCopy(src, index + search.Length, dst, index + repl.Length, src.Length - (index + search.Length));

            return dst;
        }

        /// <summary>
        ///  Searches a the start index of a byte array in another (bigger most-of-the-times) byte-array.
        /// </summary>
        /// <param name="src">The source byte[] array where we will search in</param>
        /// <param name="find">The value to find</param>
        /// <returns></returns>
        private static int FindBytes(byte[] src, byte[] find)
        {
            int index = -1;
            int matchIndex = 0;

            for (int i = 0; i < src.Length; i++)
            {
                if (src[i] == find[matchIndex])
                {
                    if (matchIndex == (find.Length - 1))
                    {
                        index = i - matchIndex;
                        break;
                    }
                    matchIndex++;
                }
                else
                {
                    i -= matchIndex;
                    matchIndex = 0;
                }
            }
            return index;
        }
    }
}
