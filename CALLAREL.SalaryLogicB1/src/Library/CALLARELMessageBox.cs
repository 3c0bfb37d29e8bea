using System.Diagnostics;
using System.Windows.Forms;

namespace CALLAREL.Library.Messages
{
    /// <summary>
    /// The message boxes of CALLAREL
    /// </summary>
    public static class CALLARELMessageBox
    {
        private const string _Caption = "CALLAREL";

        /// <summary>
        /// Shows a text in a message box
        /// </summary>
        public static DialogResult Show(string pText, MessageBoxButtons pButtons, MessageBoxIcon pIcon)
        {
            return MessageBox.Show(pText, _Caption, pButtons, pIcon);
        }

        /// <summary>
        /// Shows a message of Messages.xml in the given language
        /// </summary>
        public static DialogResult TranslateAndShow(string pSection, string pKey, string pLanguage, MessageBoxButtons pButtons, MessageBoxIcon pIcon)
        {
            return Show(Globals.Translator.TranslateMessage(pSection, pKey, pLanguage), pButtons, pIcon);
        }

        /// <summary>
        /// A developer's trace; it goes to the debug output and never opens a dialog, so that
        /// unattended runs do not stop
        /// </summary>
        public static void ShowDebug(string pText)
        {
            Debug.WriteLine(pText, _Caption);
        }
    }
}
