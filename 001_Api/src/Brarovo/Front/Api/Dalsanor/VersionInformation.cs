namespace Brarovo.Front.Api.Dalsanor
{
    /// <summary>
    /// Версия драйвера
    /// </summary>
    public static class VersionInformation
    {
        /// <summary>
        /// Номер версии
        /// </summary>
        public static string Version
        {
            get
            {
                // A fixed literal, independent of the assembly version attributes.
                return "01.21.06.241";
            }
        }
    }
}
