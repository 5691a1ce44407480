namespace LanteMex
{
    /// What this copy of the app is: the build number and the version it means.
    internal static class BuildInfo
    {
        public const string Version = "1.3.0";
        /// <summary>
        /// The four-part form of Version; the two must change together.
        /// </summary>
        public const string FileVersion = "1.3.0.0";
        public const string Hash = "689526b7f99516e3";
    }
}
