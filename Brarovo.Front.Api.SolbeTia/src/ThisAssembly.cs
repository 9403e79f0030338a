using global::System.CodeDom.Compiler;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
static class ThisAssembly {
    internal const string AssemblyConfiguration = "Release";
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639005149150000000, global::System.DateTimeKind.Utc);
    internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(639005149150000000, global::System.DateTimeKind.Utc);
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal const string GitCommitId = "97d13c57af7b333a08bbb4be95934cb47fae10c1";
    internal const string AssemblyInformationalVersion = "1.0.3+97d13c57af";
    internal const string AssemblyFileVersion = "1.0.3.38865";
    internal const string AssemblyVersion = "1.0.0.0";
    internal const string AssemblyName = "Brarovo.Front.Api.SolbeTia";
    internal const string AssemblyTitle = "Brarovo.Front.Api.SolbeTia";
    internal const string RootNamespace = "Brarovo.Front.Api.SolbeTia";
}
