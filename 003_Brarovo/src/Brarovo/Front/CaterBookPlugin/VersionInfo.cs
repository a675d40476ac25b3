/*
 * Assembly and product metadata, held as compile-time constants.
 */
namespace Brarovo.Front.CaterBookPlugin
{
    internal struct VersionInfo
    {
        public const string Title = "Brarovo.Front.CaterBookPlugin";
        public const string Company = "braratro";
        public const string Copyright = "© , 2020";
        public const string ProductName = "Brarovo.Front.CaterBookPlugin";
        public const string SpecialBuild = "";
        public const string ProductConfiguration = "";
        public const string ProductCode = "CaterBook";
        public const string ProductUrl = "";
        public const string ProductEmail = "";
        public const string ProductVendor = "";
        public const string ProductDescription = "Plugin to integration CaterBook with braratro";
        public const string VersionDB = "013";
        /// <summary>
        /// VersionInformation.Version joins Product.FileVersion and SDK.FileVersion into one
        /// string.
        /// </summary>
        internal struct Product
        {
            public const string FileVersion = "01.21";
        }
        internal struct SDK
        {
            public const string FileVersion = "05.281";
        }
    }
}
