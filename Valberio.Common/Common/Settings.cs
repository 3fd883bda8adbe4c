/*
 * Keeps player options in Settings.xml and connection values from GrooveFix.xml, both beside the
 * application. The static constructor builds Default, loading its file only if it exists, and also
 * builds GrooveFix. So the first use of AppSettings reads both files and may show message boxes.
 * Save writes each option as a child of a Settings root, under the same element names that Load
 * reads back.
 */
using System.IO;
using System.Xml.Linq;
using System.Windows.Forms;

namespace Valberio.Common
{
    public class AppSettings
    {
        private static AppSettings defaultSettings;
        private static GrooveSettings grooveFix;

        private string fileName;
        private bool pauseOnHeadsetDisconnect;
        private bool pauseOnIncomingCall;
        private bool playNextSong;
        private bool useGzip;
        private bool repeatPlaylist;
        private bool randomPlay;
        
        static AppSettings()
        {
            string fileName = Path.Combine(Utilities.GetAppPath(), "Settings.xml");	// Create full path
            // When no file exists the defaults are used but not written; the file appears only
            // once Save runs.
            defaultSettings = new AppSettings(fileName, File.Exists(fileName));
            grooveFix = new GrooveSettings();
        }

        /// <summary>
        /// load chooses between parsing path and plain defaults; path is kept as FileName either
        /// way, so a later Save writes there.
        /// </summary>
        public AppSettings(string path, bool load) 
        {
            fileName = path;
            
            if (load)	// loading = parsing xml file
                Load(path);
            else        // Set settings to default
                SetDefaults();
        }

        /// <summary>
        /// Also runs at the start of Load, so each Load begins from these values.
        /// </summary>
        public void SetDefaults()
        {
            pauseOnIncomingCall = true;
            pauseOnHeadsetDisconnect = false;
            playNextSong = true;
            useGzip = false;
            repeatPlaylist = true;
            randomPlay = false;
        }

        /// <summary>
        /// Reads from the given path, but any later Save, including the one in the catch, writes to
        /// the FileName field.
        /// </summary>
        public void Load(string fileName)
        {
            try
            {
                // Runs before the XML is parsed, so a file that does not parse, or a missing or
                // non-boolean element, leaves the values not yet loaded at their defaults.
                SetDefaults();          // Reset to Defaults
                XDocument document = XDocument.Load(fileName);

                pauseOnIncomingCall = bool.Parse(document.Root.Element("PauseOnIncomingCall").Value);
                pauseOnHeadsetDisconnect = bool.Parse(document.Root.Element("PauseOnHeadsetDisconnect").Value);
                playNextSong = bool.Parse(document.Root.Element("PlayNextSong").Value);
                useGzip = bool.Parse(document.Root.Element("UseGzip").Value);
                repeatPlaylist = bool.Parse(document.Root.Element("RepeatPlaylist").Value);
                randomPlay = bool.Parse(document.Root.Element("RandomPlay").Value);
            }
            catch
            {
                MessageBox.Show("Config parsing aborted, because it seems to be corrupted! Please check your settings!\r\n\r\nCan happen when you are updating!");
                // Overwrites the file with the current values, the ones parsed before the failure
                // plus defaults for the rest, so the next start reads a complete file.
                Save();
            }
        }

        public void Save()
        {
            // XElement writes the bools as lowercase true or false, which bool.Parse in Load
            // accepts because it ignores case.
            XDocument document = new XDocument(new object[] {     // document
                new XElement("Settings", new object[] {           // -> section
                    new XElement("PauseOnIncomingCall", pauseOnIncomingCall),                   // value
                    new XElement("PauseOnHeadsetDisconnect", pauseOnHeadsetDisconnect),           // value
                    new XElement("PlayNextSong", playNextSong),                                         // value
                    new XElement("UseGzip", useGzip),                                     // value
                    new XElement("RepeatPlaylist", repeatPlaylist),                                // value
                    new XElement("RandomPlay", randomPlay)    // value
                })   
            });
            // Replaces the whole file; an exception here, such as one from an unwritable
            // directory, is not caught.
            document.Save(fileName); 
        }

        public string FileName { get { return fileName; } set { fileName = value; } }
        public bool PauseOnIncomingCall { get { return pauseOnIncomingCall; } set { pauseOnIncomingCall = value; } }
        public bool PauseOnHeadsetDisconnect { get { return pauseOnHeadsetDisconnect; } set { pauseOnHeadsetDisconnect = value; } }
        public bool PlayNextSong { get { return playNextSong; } set { playNextSong = value; } }
        public bool UseGzip { get { return useGzip; } set { useGzip = value; } }
        public bool RepeatPlaylist { get { return repeatPlaylist; } set { repeatPlaylist = value; } }
        public bool RandomPlay { get { return randomPlay; } set { randomPlay = value; } }

        public static AppSettings Default
        {
            get { return defaultSettings; }
        }

        /// <summary>
        /// Shared instance read once at type initialization; later changes to GrooveFix.xml are not
        /// seen.
        /// </summary>
        public static GrooveSettings GrooveFix
        {
            get { return grooveFix; }
        }
    }

    /// <summary>
    /// Four string values read once from GrooveFix.xml, with no setters and no save.
    /// </summary>
    public class GrooveSettings
    {
        private string grooveClient;
        private string grooveClientRevision;
        private string grooveStaticRandomizer;
        private string grooveServiceUrl;
        public GrooveSettings()
        {
            string fileName = Path.Combine(Utilities.GetAppPath(), "GrooveFix.xml");
            // When the file is missing, the constructor returns early and all four properties stay
            // null.
            if (!File.Exists(fileName))
            {
                MessageBox.Show("Missing GrooveFix.xml! Please reinstall! \n\r" + fileName);
                return;
            }
            try
            {
                XDocument document = XDocument.Load(fileName);

                grooveClient = document.Root.Element("GrooveClient").Value;
                grooveClientRevision = document.Root.Element("GrooveClientRevision").Value;
                grooveStaticRandomizer = document.Root.Element("GrooveStaticRandomizer").Value;
                grooveServiceUrl = document.Root.Element("GrooveServiceUrl").Value;
            }
            catch
            {
                // Values read before the failing element keep their text; those after it stay
                // null.
                MessageBox.Show("Broken GrooveFix.xml! Please reinstall!");
            }
        }
        public string GrooveClient { get { return grooveClient; } }
        public string GrooveClientRevision { get { return grooveClientRevision; } }
        public string GrooveStaticRandomizer { get { return grooveStaticRandomizer; } }
        public string GrooveServiceUrl { get { return grooveServiceUrl; } }
    }
}
