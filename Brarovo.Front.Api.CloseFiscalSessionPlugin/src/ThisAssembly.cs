/// <summary>
/// Holds build metadata as constants: configuration, assembly name and versions, root namespace,
/// source-control commit identifier and commit time. The commit time is stored as UTC ticks.
/// Release flags mark the build as prerelease and as public.
/// </summary>
internal static class ThisAssembly {
  internal const string AssemblyConfiguration = "Release";
  internal const string AssemblyFileVersion = "1.0.43.460";
  internal const string AssemblyInformationalVersion = "1.0.43-beta+01cc4ffe3f";
  internal const string AssemblyName = "Brarovo.Front.Api.CloseFiscalSessionPlugin";
  internal const string AssemblyVersion = "1.0.0.0";
  internal const string GitCommitId = "01cc4ffe3f418b26f1ff2f5deef21f89479d895f";
  internal const bool IsPrerelease = true;
  internal const bool IsPublicRelease = true;
  internal const string RootNamespace = "Brarovo.Front.Api.CloseFiscalSessionPlugin";
  internal static readonly System.DateTime GitCommitDate = new System.DateTime(638920002610000000, System.DateTimeKind.Utc);
}
