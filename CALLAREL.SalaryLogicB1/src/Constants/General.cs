namespace CALLAREL.Constants
{
    /// <summary>
    /// General constants of the CALLAREL modules
    /// </summary>
    public static class General
    {
        /// <summary>
        /// How the module runs: on its own, or as a plugin inside B1
        /// </summary>
        public enum ApplicationType
        {
            Standalone,
            Plugin
        }

        /// <summary>
        /// True for B1 version 9 and later, which know cost centre dimensions
        /// </summary>
        public static bool IsB1Version9 = true;
    }
}
