using selroRa.Core.Properties;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace selroRa.Core
{
    public class MachO
    {
        private readonly bool is64;
        private readonly int archHeaderOffset;
        private Command[] loadCommands;
        private long numberOfCommandsOffset;
        private long sizeOfLoadCommandsOffset;

        public string FileName { get; private set; }
        public FatArchHeader FatArchHeader { get; private set; }
        public CPUType CPUType { get; private set; }
        public FileType FileType { get; private set; }
        public int Size { get; private set; }
        public int SizeOfLoadCommands { get; private set; }

        public MachO(string fileName, bool is64 = true)
        {
            this.is64 = is64;
            FileName = fileName;
            Read(OpenStream());
        }

        public MachO(string fileName, FatArchHeader archHeader, int archHeaderOffset)
        {
            is64 = archHeader.CpuType.HasFlag(CPUType.CPU_ARCH_ABI64);
            this.archHeaderOffset = archHeaderOffset;
            FileName = fileName;
            FatArchHeader = archHeader;

            using (var rawStream = new MemoryStream(GetRawMachO()))
            {
                Read(rawStream);
            }
        }

        private void Read(Stream stream)
        {
            Size = (int)stream.Length;

            using (var reader = new BinaryReader(stream))
            {
                reader.ReadBytes(4); //Magic
                CPUType = (CPUType)reader.ReadInt32();
                reader.ReadBytes(4); //CPUSubType
                FileType = (FileType)reader.ReadUInt32();
                if (!Enum.IsDefined(typeof(FileType), FileType) || FileType == FileType.Object)
                {
                    throw new InvalidMachOTypeException(string.Format(Resources.MachO_InvalidFileType, FileName));
                }
                numberOfCommandsOffset = reader.BaseStream.Position;
                var numberOfCommands = reader.ReadInt32();
                sizeOfLoadCommandsOffset = reader.BaseStream.Position;
                SizeOfLoadCommands = reader.ReadInt32();
                reader.ReadBytes(4); //Flags
                if (is64) reader.ReadBytes(4); //WTF
                // Every load command starts with an 8 byte header (command type and command size)
                var maxNumberOfCommands = (reader.BaseStream.Length - reader.BaseStream.Position) / 8;
                if (numberOfCommands < 0 || numberOfCommands > maxNumberOfCommands)
                {
                    throw new InvalidDataException(string.Format("Invalid number of load commands ({0}) in Mach-O file: {1}", numberOfCommands, FileName));
                }
                loadCommands = new Command[numberOfCommands];
                ReadLoadCommands(numberOfCommands, reader);
            }
        }

        public byte[] GetRawMachO()
        {
            return FatArchHeader.Size == 0 && FatArchHeader.Offset == 0
                ? File.ReadAllBytes(FileName)
                //Can't use Span and array slice in framework 46 belows: https://github.com/dotnet/runtime/issues/29712
                : File.ReadAllBytes(FileName).Skip((int)FatArchHeader.Offset).Take((int)FatArchHeader.Size).ToArray();
        }

        private void UpdateFatArchHeader(int newSize)
        {
            if (FatArchHeader.Size == 0 && FatArchHeader.Offset == 0) return;
            FatArchHeader newArchHeader;
            using (var fileStream = new FileStream(FileName, FileMode.Open))
            {
                // fat_arch holds cputype, cpusubtype, offset and size, big-endian like the whole fat header
                var sizeOffset = archHeaderOffset + 12;
                fileStream.Seek(sizeOffset, SeekOrigin.Begin);
                var sizeBytes = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(sizeBytes, newSize);
                fileStream.Write(sizeBytes, 0, 4);
                newArchHeader = new FatArchHeader
                {
                    Size = (uint)newSize,
                    Align = FatArchHeader.Align,
                    Offset = FatArchHeader.Offset,
                    CpuType = FatArchHeader.CpuType,
                    CpuSubType = FatArchHeader.CpuSubType
                };
            }

            FatArchHeader = newArchHeader;
        }

        private void InsertMachoToFatBinary(byte[] rawMacho)
        {
            // This will only work for single arch mach-os
            if (FatArchHeader.Size == 0 && FatArchHeader.Offset == 0)
            {
                File.WriteAllBytes(FileName, rawMacho);
                return;
            }
            using (var fileStream = new FileStream(FileName, FileMode.Open))
            {
                fileStream.Seek(FatArchHeader.Offset, SeekOrigin.Begin);
                fileStream.Write(rawMacho, 0, rawMacho.Length);
            }
        }

        public IEnumerable<T> GetCommandsOfType<T>()
        {
            return loadCommands.Where(x => x != null).OfType<T>();
        }

        internal void ReplaceCodeSignature(CodeSignatureBlob codeSignatureBlob, int oldCodeSignatureOffset)
        {
            if (codeSignatureBlob == null)
                throw new ArgumentNullException(nameof(codeSignatureBlob));

            var entireRawBinary = GetRawMachO();
            //Remove old code signature data from the SuperBlob. Datas after it will be removed. Not sure if it's correct in all situations as there is a stripping config
            var beforeDataChanged = entireRawBinary.Take(oldCodeSignatureOffset);
            var newSignatureBytes = codeSignatureBlob.EmitBlob();
            var appendedData = beforeDataChanged.Concat(newSignatureBytes).ToArray();
            // arm64 requires the main executable to be padded out to some number of pages. Else the kernel will correct the amount
            var growth = appendedData.Length - entireRawBinary.Length;
            appendedData = appendedData.Concat(new byte[Math.Max(-growth, 0)]).ToArray();
            if (growth > 0)
            {
                // A larger signature overruns the old space, so its load command and __LINKEDIT grow with it
                using (var writer = new BinaryWriter(new MemoryStream(appendedData)))
                {
                    var codeSignatureSegment = GetCommandsOfType<CodeSignatureSegment>().First(c => c.DataOff == oldCodeSignatureOffset);
                    writer.BaseStream.Seek(codeSignatureSegment.CommandOffset + 12, SeekOrigin.Begin);
                    writer.Write((uint)newSignatureBytes.Length);

                    var linkEditSegment = GetCommandsOfType<Segment>().FirstOrDefault(c => c.Name == "__LINKEDIT");
                    writer.BaseStream.Seek(linkEditSegment.CommandOffset + 16 + 32, SeekOrigin.Begin);
                    writer.Write((uint)(linkEditSegment.FileSize + growth));

                    var seqLength = (uint)(Math.Ceiling((linkEditSegment.FileSize + growth) / 4096d) + 1) * 4096u;
                    writer.BaseStream.Seek(linkEditSegment.CommandOffset + 16 + 16, SeekOrigin.Begin);
                    writer.Write(seqLength);
                }
            }
            InsertMachoToFatBinary(appendedData);
        }

        /// <remarks>
        /// Removes code signature blob from a binary. Binary remapping is a bit hacky in this method.
        /// CodeSignature blob is the final part of the load command including its payload (SuperBlob)
        /// If we remove only the load command then the payload will stay in the end of the file. We must ensure
        /// that the payload is only removed if it's required to do.
        /// 
        /// Current code is only reading signature size from the end of the __LINKEDIT segment.
        /// In __LINKEDIT segment (psuedo segment as it does not load into RAM) contains the raw signature information and symbol table definitions
        /// All offsets that are required to correctly perform the operation of removing a block are supplied to the codeSignatureSegment parameter
        /// </remarks>
        /// <param name="codeSignatureSegment">The offsets required to remapping the binary and load commands</param>
        internal void RemoveCodeSignature(CodeSignatureSegment codeSignatureSegment)
        {
            if (codeSignatureSegment == null)
                throw new ArgumentNullException(nameof(codeSignatureSegment));
            var ms = new MemoryStream();
            var sourceBin = GetRawMachO();
            // Copy all the parts of the correct length to ensure we dont take the code signature payload
            var input = sourceBin.Take((int)codeSignatureSegment.DataOff).ToArray();
            ms.Write(input, 0, input.Length);

            using (var writer = new BinaryWriter(ms))
            {
                writer.BaseStream.Seek(numberOfCommandsOffset, SeekOrigin.Begin);
                writer.Write(loadCommands.Length - 1);

                writer.BaseStream.Seek(sizeOfLoadCommandsOffset, SeekOrigin.Begin);
                writer.Write(SizeOfLoadCommands - 16);

                var linkEditSegment = GetCommandsOfType<Segment>().FirstOrDefault(c => c.Name == "__LINKEDIT");
                writer.BaseStream.Seek(linkEditSegment.CommandOffset + 16 + 32, SeekOrigin.Begin);
                writer.Write((uint)linkEditSegment.FileSize - codeSignatureSegment.SignatureBlob.Length);

                var seqLength = (uint)(Math.Ceiling((linkEditSegment.FileSize - codeSignatureSegment.SignatureBlob.Length) / 4096d) + 1) * 4096u;
                writer.BaseStream.Seek(linkEditSegment.CommandOffset + 16 + 16, SeekOrigin.Begin);
                writer.Write(seqLength);

                var newData = (writer.BaseStream as MemoryStream).ToArray();
                InsertMachoToFatBinary(newData);
                UpdateFatArchHeader(newData.Length);
            }
        }

        internal void AddCodeSignature(CodeSignatureBlob codeSignatureBlob)
        {
            if (codeSignatureBlob == null)
                throw new ArgumentNullException(nameof(codeSignatureBlob));

            var ms = new MemoryStream();
            var sourceBin = GetRawMachO();
            ms.Write(sourceBin, 0, sourceBin.Length);

            using (var writer = new BinaryWriter(ms))
            {
                writer.BaseStream.Seek(numberOfCommandsOffset, SeekOrigin.Begin);
                writer.Write(loadCommands.Length + 1);

                writer.BaseStream.Seek(sizeOfLoadCommandsOffset, SeekOrigin.Begin);
                writer.Write(SizeOfLoadCommands + 16); //16 is length of new command

                var lastCommand = loadCommands.Last();
                var nextCommandOffset = lastCommand.CommandOffset + lastCommand.CommandSize;
                writer.BaseStream.Seek(nextCommandOffset, SeekOrigin.Begin);
                writer.Write(0x1du); //command type
                writer.Write(16u);   //command size
                writer.Write((uint)writer.BaseStream.Length); //Data offset
                writer.Write((uint)codeSignatureBlob.Length); //Data size

                writer.BaseStream.Seek(writer.BaseStream.Length, SeekOrigin.Begin);
                writer.Write(codeSignatureBlob.OriginalBlobData);

                var linkEditSegment = GetCommandsOfType<Segment>().FirstOrDefault(c => c.Name == "__LINKEDIT");
                writer.BaseStream.Seek(linkEditSegment.CommandOffset + 16 + 32, SeekOrigin.Begin);
                writer.Write((uint)linkEditSegment.FileSize + codeSignatureBlob.Length);

                var seqLength = (uint)(Math.Ceiling((linkEditSegment.FileSize + codeSignatureBlob.Length) / 4096d) + 1) * 4096u;
                writer.BaseStream.Seek(linkEditSegment.CommandOffset + 16 + 16, SeekOrigin.Begin);
                writer.Write(seqLength);

                var newData = (writer.BaseStream as MemoryStream).ToArray();
                InsertMachoToFatBinary(newData);
                UpdateFatArchHeader(newData.Length);
            }
        }

        private void ReadLoadCommands(int numberOfCommands, BinaryReader reader)
        {
            for (var i = 0; i < numberOfCommands; i++)
            {
                var loadCommandOffset = reader.BaseStream.Position;
                var loadCommandType = (CommandType)reader.ReadUInt32();
                var commandSize = reader.ReadUInt32();
                switch (loadCommandType)
                {
                    case CommandType.LC_SEGMENT:
                    case CommandType.LC_SEGMENT_64:
                        loadCommands[i] = new Segment(loadCommandType, commandSize, loadCommandOffset, reader, OpenStream, loadCommandType != CommandType.LC_SEGMENT, FatArchHeader.Offset);
                        break;
                    case CommandType.LC_CODE_SIGNATURE:
                    case CommandType.LC_DYLIB_CODE_SIGN_DRS:
                        loadCommands[i] = new CodeSignatureSegment(loadCommandType, commandSize, loadCommandOffset, (int)FatArchHeader.Offset, reader, OpenStream);
                        break;
                    default:
                        loadCommands[i] = new LoadCommand(loadCommandType, commandSize, loadCommandOffset, reader);
                        reader.ReadBytes((int)commandSize - 8); //8 = 4(Command) + 4(CommandSize)
                        break;
                }
            }
        }

        private FileStream OpenStream()
        {
            return File.Open(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
    }
}
