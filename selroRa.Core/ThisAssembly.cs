[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.93.8501")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly {
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "17.14.133.28";
    internal const string AssemblyInformationalVersion = "17.14.133+001ce2ac7a";

    internal const string AssemblyName = "selroRa.Core";
    internal const string AssemblyTitle = "selroRa.Core";
    internal const string AssemblyVersion = "17.14.0.0";

    internal const string GitCommitId = "001ce2ac7a8c66c3c923c142f106eb0d86deb56c";
    internal const string GitShortHash = "001ce2ac7a";

    internal const string InformationalVersion = "17.14.133+001ce2ac7a";
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = false;

    internal const string PublicKey = "002400000480000094000000060200000024000052534131000400000100010079159977d2d03a8e6bea7a2e74e8d1afcc93e8851974952bb480a12c9134474d04062447c37e0e68c080536fcf3c3fbe2ff9c979ce998475e506e8ce82dd5b0f350dc10e93bf2eeecf874b24770c5081dbea7447fddafa277b22de47d6ffea449674a4f9fccf84d15069089380284dbdd35f46cdff12a1bd78e4ef0065d016df";
    internal const string PublicKeyToken = "0738eb9f132ed756";
    internal const string RootNamespace = "selroRa.Core";

    internal const string Version = "17.14.133";

    internal static readonly System.DateTime GitCommitDate = new System.DateTime(638745464710000000L, System.DateTimeKind.Utc);
}
