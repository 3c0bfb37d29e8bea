using CALLAREL.Constants;

namespace CALLAREL.Library
{
    /// <summary>
    /// State shared by the whole application: the chosen mandate and how the application runs
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// The mandate chosen by B1Helper.SetMandate
        /// </summary>
        public static Mandate.Mandate Mandate;

        /// <summary>
        /// The trimmed id of the mandate chosen in B1
        /// </summary>
        public static string CurrentB1Mandate;

        /// <summary>
        /// Standalone or plugin; only a plugin talks to B1
        /// </summary>
        public static General.ApplicationType ApplicationType = General.ApplicationType.Standalone;

        /// <summary>
        /// Translates the message texts
        /// </summary>
        public static Translator Translator = new Translator();
    }
}
