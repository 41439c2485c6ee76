/// <summary>
/// Provides programmatic access to the assembly metadata (as specified in the Version element
/// in the compile project file) and the git status of the repo and the state of the build
/// based on whether the build was a public, release build.
/// </summary>
[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.4.255.64262")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly {
    /// <summary>
    /// The version specified in the project file.
    /// </summary>
    internal const string AssemblyVersion = "1.5.0.0";
    /// <summary>
    /// The file version, which includes git height and build number as the third and fourth integers.
    /// </summary>
    internal const string AssemblyFileVersion = "1.5.4647.36012";
    /// <summary>
    /// The assembly informational version, which includes git height, commit id, and dirty state.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.5.4647+ac8c06c92a";
    /// <summary>
    /// The title specified in the compile project file.
    /// </summary>
    internal const string AssemblyTitle = "AxUnit.Runner";
    /// <summary>
    /// The name specified in the compile project file.
    /// </summary>
    internal const string AssemblyName = "AxUnit.Runner";
    /// <summary>
    /// The configuration under which the project is compiled.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
    /// <summary>
    /// The full 40-hex character git commit ID.
    /// </summary>
    internal const string GitCommitId = "ac8c06c92a2754350ba350107823b60d28d6390e";
    /// <summary>
    /// The UTC date of the git commit.
    /// </summary>
    internal readonly static System.DateTime GitCommitDate = new System.DateTime(637837313780000000, System.DateTimeKind.Utc);
    /// <summary>
    /// A value indicating whether this build was produced from a public release branch.
    /// </summary>
    internal const bool IsPublicRelease = true;
    /// <summary>
    /// A value indicating whether this build was determined to be a pre-release.
    /// </summary>
    internal const bool IsPrerelease = false;
    /// <summary>
    /// Gets the root namespace for the project.
    /// </summary>
    internal const string RootNamespace = "AxUnit.Runner";
}
