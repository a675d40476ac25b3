using System.Resources;
using System.Runtime.CompilerServices;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Light;

namespace Brarovo.Front.CaterBookPlugin
{
    public static class VersionInformation
    {
        public static string Version => VersionInfo.Product.FileVersion + "." + VersionInfo.SDK.FileVersion;
    }
   
}
