namespace Drasatia.Client
{
    /// <summary>Single source of truth for the product name.</summary>
    public static class GameInfo
    {
        /// <summary>
        /// Compile-time constants are copied into callers when they build.
        /// </summary>
        public const string Title = "DRASATIA";
        public const string DesignVersion = "0.1";
    }
}
