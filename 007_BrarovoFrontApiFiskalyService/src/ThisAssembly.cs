using System;


/// <summary>
/// A set of constants describing the assembly.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.4.231.31994")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly {
    
    /// <summary>
    /// The version of the assembly.
    /// </summary>
    internal const string AssemblyVersion = "1.21.39.53050";
    
    /// <summary>
    /// The file version of the assembly.
    /// </summary>
    internal const string AssemblyFileVersion = "1.21.39.53050";
    
    /// <summary>
    /// The informational version of the assembly.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.21.39+3acf2c8943";
    
    /// <summary>
    /// The Git commit ID identifying the revision from which this assembly was built.
    /// </summary>
    internal const string GitCommitId = "3acf2c894369273428a3979113c3c90fc3e6f560";
    
    /// <summary>
    /// The date of the Git commit identified by <see cref="!:GitCommitId" />.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(637782926050000000L, DateTimeKind.Utc);
    
    /// <summary>
    /// Indicates whether this assembly was built in a pre-release context.
    /// </summary>
    internal const bool IsPrerelease = false;
    
    /// <summary>
    /// Indicates whether this assembly was built in a public release context.
    /// </summary>
    internal const bool IsPublicRelease = true;
    
    /// <summary>
    /// The name of the assembly.
    /// </summary>
    internal const string AssemblyName = "Brarovo.Front.Api.FiskalyService.V2";
    
    /// <summary>
    /// The title of the assembly.
    /// </summary>
    internal const string AssemblyTitle = "Brarovo.Front.Api.FiskalyService.V2";
    
    /// <summary>
    /// The root namespace shared by every member in the containing .nupkg.
    /// </summary>
    internal const string RootNamespace = "Brarovo.Front.Api.FiskalyService";
    
    /// <summary>
    /// The build configuration (Debug/Release).
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
}
