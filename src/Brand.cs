using System.Windows.Forms;

namespace LanteMex
{
    /// What the windows are called, in one place an editor can change it.
    internal static class Brand
    {
        public const string Product = "LanteMex";
        public const string Publisher = "QUAMEDOR";
        public const string Tagline = "2-step codes";
        /// <summary>
        /// Spells out Product and Tagline again; edit it whenever either changes.
        /// </summary>
        public const string Description = "LanteMex — 2-step codes";
    }
}
