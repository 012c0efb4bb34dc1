namespace selroRa.Core
{
    /// <summary>
    /// Holds the code directory signer that a new code signature blob is signed with.
    /// </summary>
    public class Signer
    {
        public Signer(CodeDirectorySigner codeDirectorySigner)
        {
            CodeDirectorySigner = codeDirectorySigner;
        }

        public CodeDirectorySigner CodeDirectorySigner { get; }
    }
}
