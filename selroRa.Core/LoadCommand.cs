using System.IO;

namespace selroRa.Core
{
    /// <summary>
    ///  For commands that we don't need to do much with apart from
    ///  reading them - we skip them
    /// </summary>
    public class LoadCommand : Command
    {
        /// <summary>
        /// Reads no fields of its own, leaving Reader where the header left it.
        /// </summary>
        public LoadCommand(CommandType commandType, uint commandSize, long commandOffset, BinaryReader reader) : base(commandType, commandSize, commandOffset, reader) { }
    }
}
