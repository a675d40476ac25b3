using System;

/// <summary>
/// Provides strong-typed access to build-time source control metadata.
/// </summary>
[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.7.112.47971")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The Git repo commit id at the time the build occurred.
    /// </summary>
    internal const string GitCommitId = "338b4a9f325ae05e237bfbc0b81a2152a77e1f73";

    /// <summary>
    /// The default name for assemblies built from this codebase.
    /// </summary>
    internal const string AssemblyName = "Brarovo.Front.Api.Configurator";

    /// <summary>
    /// Gets the assembly version.
    /// </summary>
    internal const string AssemblyVersion = "2.1.0.0";

    /// <summary>
    /// Gets the assembly file version.
    /// </summary>
    internal const string AssemblyFileVersion = "2.1.33.13195";

    /// <summary>
    /// Gets the assembly informational version.
    /// </summary>
    internal const string AssemblyInformationalVersion = "2.1.33+338b4a9f32";

    /// <summary>
    /// Gets the assembly configuration.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// Gets the assembly's title.
    /// </summary>
    internal const string AssemblyTitle = "Brarovo.Front.Api.Configurator";

    /// <summary>
    /// The date the commit was authored.
    /// </summary>
    internal static readonly DateTime GitCommitAuthorDate = new DateTime(639098754540000000L, DateTimeKind.Utc);

    /// <summary>
    /// The date the commit was made.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(639098754540000000L, DateTimeKind.Utc);

    /// <summary>
    /// The root project from which this assembly was built.
    /// </summary>
    internal const string RootNamespace = "Brarovo.Front.Api.Configurator";

    /// <summary>
    /// Indicates whether this build is a public release.
    /// </summary>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// Indicates whether this build is a pre-release.
    /// </summary>
    internal const bool IsPrerelease = false;
}
