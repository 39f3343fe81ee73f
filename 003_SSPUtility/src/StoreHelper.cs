/*
 * Reads the app's version string from AppxManifest.xml, two folders above the entry assembly's
 * directory.
 */
using System.IO;
using System.Xml;

namespace SSPUtility
{
    public class StoreHelper
    {
        public static string GetStoreVersion()
        {
            XmlDocument appxmanifest = new XmlDocument();
            appxmanifest.Load(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + "\\..\\..\\AppxManifest.xml");
            // Needs the root's first child to carry a Version attribute, or this line throws.
            return appxmanifest.DocumentElement.FirstChild.Attributes["Version"].Value;
        }
    }
}
