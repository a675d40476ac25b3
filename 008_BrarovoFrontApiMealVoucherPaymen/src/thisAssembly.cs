using System.Diagnostics.CodeAnalysis;

[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.4.231.31994")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "1.21.16.19688";
    internal const string AssemblyInformationalVersion = "1.21.16+e84c2919e6";
    internal const string AssemblyName = "Brarovo.Front.Api.MealVoucherPaymentPlugin";
    internal const string AssemblyTitle = "Brarovo.Front.Api.MealVoucherPaymentPlugin";
    internal const string AssemblyVersion = "1.21.0.0";
    internal const string GitCommitId = "e84c2919e618234aedc74b83441fb73cdca28afe";
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(637889963720000000, System.DateTimeKind.Utc);
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = "Brarovo.Front.Api.MealVoucherPaymentPlugin";
}
