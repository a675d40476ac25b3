/*
 * Keeps the plugin's manifest data as compile-time constants: title, product name, description,
 * codes, the VersionDB string and file versions. The Product and SDK file versions sit in nested
 * structs.
 */
namespace Brarovo.Front.Api.FiskalyService
{
    internal struct VersionInfo
    {
        // Manifest Information
        internal const string Title = "Brarovo.Front.Api.FiskalyService";
        internal const string Company = "braratro";
        internal const string Copyright = "© , 2021";
        internal const string ProductName = "Brarovo.Front.Api.FiskalyService";
        internal const string SpecialBuild = "";
        internal const string ProductConfiguration = "";
        internal const string ProductCode = "IP-20210318FISKALY";
        internal const string ProductUrl = "";
        internal const string ProductEmail = "";
        internal const string ProductVendor = "";
        internal const string VersionDB = "006";
        /// <summary>
        /// Nesting lets the Product and SDK values share the FileVersion name while callers pick
        /// one by its path, such as VersionInfo.SDK.FileVersion.
        /// </summary>
        internal struct Product
        {
            internal const string FileVersion = "01.22";
        }

        internal struct SDK
        {
            internal const string FileVersion = "10.051";
        }

        internal const string ProductDescription = "Plugin to integration Fiskaly with braratro";
    }
}
