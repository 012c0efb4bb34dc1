/*
 * Abstract base for parsed load commands: it records each command's type, size and file offset,
 * and keeps the reader that derived commands use to read their own fields.
 */
using System.IO;

namespace selroRa.Core
{
    public abstract class Command
    {
        public CommandType CommandType { get; private set; }
        public uint CommandSize { get; private set; }
        public long CommandOffset { get; private set; }
        protected BinaryReader Reader { get; private set; }

        internal Command(CommandType commandType, uint commandSize, long commandOffset, BinaryReader reader)
        {
            this.Reader = reader;
            this.CommandType = commandType;
            this.CommandSize = commandSize;
            this.CommandOffset = commandOffset;
        }
    }
}
