/*
 * Holds the YouTube upload options and OAuth tokens in static properties and stores them in an XML
 * file inside a settings directory. The static constructor sets the file name and the defaults,
 * and SettingsDirectory is meant to be set before LoadSettings or SaveSettings build the path from
 * it. LoadSettings first writes a file when none exists, then reads the value attribute of each
 * known element; any read or parse error resets every value to its default and rewrites the file.
 * SaveSettings writes one element per setting under output_config, with booleans stored as 1 or 0.
 * Title, Description and Keywords live only in memory.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using YouTubeLibrary;

namespace YouTubeOutput
{
    public static class YouTubeUserSettings
    {
        public static string Title { get; set; }
        public static string Description { get; set; }
        public static string Keywords { get; set; }
        public static string Category { get; set; }
        /// <summary>
        /// Url or Embed; text that is not an exact name reads as Url.
        /// </summary>
        public static ClipboardContents ClipboardContentsSetting { get; set; }
        public static Privacy PrivacySetting { get; set; }
        public static int MaxVideoLengthInSeconds { get; set; }
        public static int MaxVideoSizeInMegabytes { get; set; }
        public static string AccessToken { get; set; }
        public static string RefreshToken { get; set; }
        /// <summary>
        /// Written with DateTime.ToString and read with DateTime.Parse, both in the current
        /// culture.
        /// </summary>
        public static DateTime AccessTokenExpiry { get; set; }
        public static bool ClipboardHDTag { get; set; }
        public static bool ClipboardAutoplayTag { get; set; }
        public static bool ClipboardLoopTag { get; set; }
        public static bool ClipboardFullWindow { get; set; }

        static string _settingsDirectory;
        /// <summary>
        /// Write-only; the path is read through _settingsPathWithFileName.
        /// </summary>
        public static string SettingsDirectory
        {
            set
            {
                _settingsDirectory = value;
            }
        }

        static string _settingsFileName;

        public enum ClipboardContents { Url, Embed };

        /// <summary>
        /// Runs before the first use of any member, so defaults exist even if LoadSettings is never
        /// called.
        /// </summary>
        static YouTubeUserSettings()
        {
            _settingsFileName = "YouTubeOutputSettingsV3.xml";
            SettingsDirectory    = string.Empty;

            SetDefaults();
        }

        public static void LoadSettings()
        {
            CreateSettingsDirectory();

            // A missing file is first written from the current values, so the reader below opens
            // an existing file.
            if (!File.Exists(_settingsPathWithFileName))
            {
                SaveSettings();
            }

            XmlTextReader settingsReader = new XmlTextReader(_settingsPathWithFileName);
            // With no resolver, the reader fetches no external resources.
            settingsReader.XmlResolver = null;
            try
            {
                while (settingsReader.Read())
                {
                    if (settingsReader.NodeType == XmlNodeType.Element)
                    {
                        // Unknown element names are skipped; if a name repeats, the last value
                        // read wins.
                        switch (settingsReader.Name)
                        {
                            case "clipboard":
                                ClipboardContentsSetting = ConvertStringToClipboardContents(settingsReader.GetAttribute("value"));
                                break;
                            case "privacy":
                                PrivacySetting = ConvertStringToPrivacy(settingsReader.GetAttribute("value"));
                                break;
                            case "category":
                                Category = settingsReader.GetAttribute("value");
                                break;
                            case "maxVideoLengthInSeconds":
                                // int.Parse throws on text that is not a number or on a missing
                                // attribute, and that lands in the catch below.
                                MaxVideoLengthInSeconds = int.Parse(settingsReader.GetAttribute("value"));
                                break;
                            case "maxVideoSizeInMegabytes":
                                MaxVideoSizeInMegabytes = int.Parse(settingsReader.GetAttribute("value"));
                                break;
                            case "accessToken":
                                AccessToken = settingsReader.GetAttribute("value");
                                break;
                            case "refreshToken":
                                RefreshToken = settingsReader.GetAttribute("value");
                                break;
                            case "tokenExpiry":
                                AccessTokenExpiry = DateTime.Parse(settingsReader.GetAttribute("value"));
                                break;
                            case "HDTag":
                                // Only 1 reads as true; any other integer, such as 2, reads as
                                // false.
                                ClipboardHDTag = int.Parse(settingsReader.GetAttribute("value")) == 1;
                                break;
                            case "AutoplayTag":
                                ClipboardAutoplayTag = int.Parse(settingsReader.GetAttribute("value")) == 1;
                                break;
                            case "LoopTag":
                                ClipboardLoopTag = int.Parse(settingsReader.GetAttribute("value")) == 1;
                                break;
                            case "FullWindow":
                                ClipboardFullWindow = int.Parse(settingsReader.GetAttribute("value")) == 1;
                                break;
                        }
                    }
                }

                settingsReader.Close();
            }
            catch (Exception)
            {
                settingsReader.Close();
                SetDefaults();
                SaveSettings();
            }
        }

        /// <summary>
        /// Elements are written in a fixed order; LoadSettings matches them by name, so the order
        /// does not matter when reading.
        /// </summary>
        public static void SaveSettings()
        {
            CreateSettingsDirectory();
            // Creates the file or overwrites an existing one.
            XmlTextWriter xmlWriter = new XmlTextWriter(_settingsPathWithFileName, Encoding.UTF8);

            try
            {
                xmlWriter.Formatting = Formatting.Indented;
                xmlWriter.WriteStartElement("output_config");
                xmlWriter.WriteStartElement("clipboard");
                // Enum values are written by name, e.g. Embed, which is the form the load
                // converters accept.
                xmlWriter.WriteAttributeString("value", ClipboardContentsSetting.ToString());
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("privacy");
                xmlWriter.WriteAttributeString("value", PrivacySetting.ToString());
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("category");
                xmlWriter.WriteAttributeString("value", Category);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("maxVideoLengthInSeconds");
                xmlWriter.WriteAttributeString("value", MaxVideoLengthInSeconds.ToString());
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("maxVideoSizeInMegabytes");
                xmlWriter.WriteAttributeString("value", MaxVideoSizeInMegabytes.ToString());
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("accessToken");
                xmlWriter.WriteAttributeString("value", AccessToken);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("refreshToken");
                xmlWriter.WriteAttributeString("value", RefreshToken);
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("tokenExpiry");
                xmlWriter.WriteAttributeString("value", AccessTokenExpiry.ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("HDTag");
                // true is written as 1 and false as 0, matching the == 1 test in LoadSettings.
                xmlWriter.WriteAttributeString("value", (ClipboardHDTag ? 1 : 0).ToString());
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("AutoplayTag");
                xmlWriter.WriteAttributeString("value", (ClipboardAutoplayTag ? 1 : 0).ToString());
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("LoopTag");
                xmlWriter.WriteAttributeString("value", (ClipboardLoopTag ? 1 : 0).ToString());
                xmlWriter.WriteEndElement();
                xmlWriter.WriteStartElement("FullWindow");
                xmlWriter.WriteAttributeString("value", (ClipboardFullWindow ? 1 : 0).ToString());
                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndElement();
                xmlWriter.Close();
            }
            catch (Exception)
            {
                xmlWriter.Close();
                // Deleting the partial file makes the next LoadSettings write a fresh one.
                File.Delete(_settingsPathWithFileName); // Delete corrupted file
            }
        }

        /// <summary>
        /// CreateDirectory also creates any missing parent directories.
        /// </summary>
        static void CreateSettingsDirectory()
        {
            if (!Directory.Exists(_settingsDirectory))
            {
                Directory.CreateDirectory(_settingsDirectory + "\\");
            }
        }

        /// <summary>
        /// Only an exact enum name passes IsDefined, e.g. Embed gives Embed, while embed or unknown
        /// text gives the default Url; a null value makes IsDefined throw, which LoadSettings
        /// catches.
        /// </summary>
        static ClipboardContents ConvertStringToClipboardContents(string clipboardSetting)
        {
            var clipboardContents = ClipboardContents.Url;

            if (Enum.IsDefined(typeof(ClipboardContents), clipboardSetting))
            {
                clipboardContents = (ClipboardContents)Enum.Parse(typeof(ClipboardContents), clipboardSetting, true);
            }

            return clipboardContents;
        }

        /// <summary>
        /// Same rule as for clipboard contents, with Public as the fallback.
        /// </summary>
        static Privacy ConvertStringToPrivacy(string privacySetting)
        {
            Privacy privacy = Privacy.Public;
            if (Enum.IsDefined(typeof(Privacy), privacySetting))
            {
                privacy = (Privacy)Enum.Parse(typeof(Privacy), privacySetting, true);
            }

            return privacy;
        }

        /// <summary>
        /// Title, Description, Keywords and Category are left unchanged.
        /// </summary>
        static void SetDefaults()
        {
            ClipboardContentsSetting = ClipboardContents.Url;
            PrivacySetting           = Privacy.Public;
            MaxVideoLengthInSeconds  = 900;
            MaxVideoSizeInMegabytes  = 2048;
            AccessToken              = string.Empty;
            RefreshToken             = string.Empty;
            AccessTokenExpiry        = DateTime.Now;
            ClipboardHDTag           = false;
            ClipboardAutoplayTag     = false;
            ClipboardLoopTag         = false;
            ClipboardFullWindow      = false;
        }

        /// <summary>
        /// Joins directory and file name with a backslash, e.g. C:\Data gives
        /// C:\Data\YouTubeOutputSettingsV3.xml.
        /// </summary>
        static string _settingsPathWithFileName
        {
            get
            {
                return _settingsDirectory + "\\" + _settingsFileName;
            }
        }
    }
}
