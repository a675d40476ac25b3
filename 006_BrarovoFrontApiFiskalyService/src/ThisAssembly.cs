using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

[ExcludeFromCodeCoverage]
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.143.54359")]
static class ThisAssembly
{
    /// <summary>The informational version (typically from a SetVersionVariables target).</summary>
    internal const string AssemblyInformationalVersion = "2.3.41+51e01ab536" + "";
    /// <summary>The commit ID from Git.</summary>
    internal const string GitCommitId = "51e01ab536e4ce33863cb2ecc06575e3c6386320";
    /// <summary>The date of the commit from Git.</summary>
    internal static readonly DateTime GitCommitDate = new DateTime(639208271870000000L, DateTimeKind.Utc);
    /// <summary>The build configuration.</summary>
    internal const string AssemblyConfiguration = "Release";
    /// <summary>The assembly title.</summary>
    internal const string AssemblyTitle = "Brarovo.Front.Api.FiskalyService";
    /// <summary>The file version.</summary>
    internal const string AssemblyFileVersion = "2.3.41.20960";
    /// <summary>The major.minor.build version.</summary>
    internal const string AssemblyVersion = "2.3.41.20960";
    /// <summary>The root namespace for the project.</summary>
    internal const string RootNamespace = "Brarovo.Front.Api.FiskalyService";
    /// <summary>The assembly short name.</summary>
    internal const string AssemblyName = RootNamespace;
    /// <summary>Whether this is a public or stable release.</summary>
    internal const bool IsPublicRelease = true;
    /// <summary>Whether this is a prerelease.</summary>
    internal const bool IsPrerelease = false;
}
