#pragma warning disable

namespace Brarovo.Front.Api.VELRIRIO.Dalsanor
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;
    using System.Reflection;
    
    /// <summary>Provides direct access to MSBuild project/assembly metadata.</summary>
    [GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.4.231.31994"), ExcludeFromCodeCoverage]
    internal static class ThisAssembly {
        /// <summary>
        /// The commit ID for the source code that this assembly was built from.
        /// </summary>
        internal const string GitCommitId = "77f712eb22df81335f8c7e8c645910249f1c5e7f";

        internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(637747400870000000L, global::System.DateTimeKind.Utc);

        /// <summary>
        /// The assembly version as set in the build process.
        /// </summary>
        internal const string AssemblyVersion = "1.21.8.63351";

        /// <summary>
        /// The assembly file version as set by the build process.
        /// </summary>
        internal const string AssemblyFileVersion = "1.21.8.63351";

        /// <summary>
        /// The assembly informational version as set in the build process.
        /// </summary>
        internal const string AssemblyInformationalVersion = "1.21.8+77f712eb22";

        /// <summary>
        /// The root namespace of the project.
        /// </summary>
        internal const string RootNamespace = "Brarovo.Front.Api.VELRIRIO.Dalsanor";

        /// <summary>
        /// The assembly title property from the assembly info.
        /// </summary>
        internal const string AssemblyTitle = "Brarovo.Front.Api.VELRIRIO.Dalsanor";

        /// <summary>
        /// The assembly name.
        /// </summary>
        internal const string AssemblyName = "Brarovo.Front.Api.VELRIRIO.Dalsanor";

        /// <summary>
        /// The configuration in which this binary is built.
        /// </summary>
        internal const string AssemblyConfiguration = "Release";

        /// <summary>
        /// True if this build was built for release.
        /// False if this build is for dev loop only.
        /// </summary>
        internal const bool IsPublicRelease = true;

        internal const bool IsPrerelease = false;
    }
}
