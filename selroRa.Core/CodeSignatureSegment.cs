using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace selroRa.Core
{
    /// <summary>
    ///  Holds data about the code signature segment of the mach-o file
    /// </summary>
    public class CodeSignatureSegment : Command
    {
        public long DataOff { get; private set; }
        public long DataSize { get; private set; }
        public byte[] SignatureBlob { get; private set; }

        public CodeSignatureSegment(
            CommandType commandType,
            uint commandSize,
            long commandOffset,
            int offset,
            BinaryReader reader,
            Func<FileStream> streamProvider)
            : base(commandType, commandSize, commandOffset, reader)
        {
            // Both fields follow the command header in the reader; DataOff counts from offset.
            DataOff = Reader.ReadInt32();
            DataSize = Reader.ReadInt32();

            // The stream comes from the caller per segment and is disposed once the blob is
            // copied.
            using (FileStream fileStream = streamProvider())
            {
                long signatureStart = DataOff + offset;
                // Keeps the whole range from signatureStart to signatureStart + DataSize inside
                // the file.
                if (DataOff < 0 || DataSize < 0 || signatureStart < 0 || signatureStart > fileStream.Length - DataSize)
                {
                    throw new InvalidDataException("Code signature data lies outside of the file.");
                }

                /* The blob-index itself holds no data at this point but the size is known already (see DataSize),
                 * so we initialize the correct-size byte-array in advance that will be filled out eventually:
                 */
                this.SignatureBlob = new byte[DataSize];

                fileStream.Seek(signatureStart, SeekOrigin.Begin);

                /* reads the actual blob index and its nested blobs, the caller method
                 * will hold references to all of the parsed blobs
                 */
                byte[] superBlobData = fileStream.ReadBytesOrThrow(checked((int)DataSize));
                Array.Copy(superBlobData, this.SignatureBlob, superBlobData.Length);
            }
        }
    }
}
