/*
 * Writes and reads the Defaults settings file through XmlSerializer, so tests can set what a new
 * driver or the dialog loads and check what OK saved.
 */
using System.IO;
using System.Xml.Serialization;
using Xunit;

// Every test works on the one settings file in the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ASCOM.OblaRo_Filter_Wheel.Tests
{
    public static class Settings
    {
        public const string File = "OblaRo_Filter_Wheel_Settings.xml";

        public static void Write(Defaults SettingsObject)
        {
            // Disposing the writer flushes and closes the file before a driver or the dialog opens
            // it.
            using (TextWriter writer = new StreamWriter(File))
            {
                new XmlSerializer(typeof(Defaults)).Serialize(writer, SettingsObject);
            }
        }

        public static Defaults Read()
        {
            using (TextReader reader = new StreamReader(File))
            {
                return (Defaults)new XmlSerializer(typeof(Defaults)).Deserialize(reader);
            }
        }
    }
}
