namespace selroRa.Core.Properties
{
    /// <summary>
    /// The library's message strings.
    /// </summary>
    internal static class Resources
    {
        internal const string MachO_InvalidFileType = "{0} is not a Mach-O executable, library or bundle";
    }
}
