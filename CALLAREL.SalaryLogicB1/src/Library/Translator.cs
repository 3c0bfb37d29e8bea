using System.Xml;

namespace CALLAREL.Library
{
    /// <summary>
    /// Gives the message texts of Messages.xml, which is embedded in this assembly
    /// </summary>
    public class Translator
    {
        private XmlDocument mMessages;

        /// <summary>
        /// Returns the text of a message in a language (EN or DE)
        /// </summary>
        public string TranslateMessage(string pSection, string pKey, string pLanguage)
        {
            // The file is read once, on the first message asked for.
            if (mMessages == null)
            {
                XmlDocument lMessages = new XmlDocument();
                lMessages.Load(typeof(Translator).Assembly.GetManifestResourceStream("CALLAREL.SalaryLogicB1.Messages.xml"));
                mMessages = lMessages;
            }

            XmlNode lMessage = mMessages.SelectSingleNode("/Messages/Section[@name='" + pSection + "']/Message[@key='" + pKey + "']");
            XmlNode lText = lMessage.SelectSingleNode(pLanguage.Trim().ToUpperInvariant()) ?? lMessage.SelectSingleNode("EN");
            return lText.InnerText;
        }
    }
}
