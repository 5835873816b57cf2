/*
 * Writes and reads device and app settings as XML profile files and lists saved profiles. SaveAs
 * turns a Properties.Settings object into an ST_Settings document: first the scalar elements, then
 * an alerts block and a presets block, each entry keyed by a type attribute. Read reverses this
 * and builds a fresh Settings object from a file. GetStoredProfiles lists the per-user profile
 * folder that AppStoreProfileFolder provides. Because entries are written and read by element name
 * and type key, SaveAs and Read must stay in step whenever a setting is added or renamed.
 */
using System.Collections.Generic;
using System.IO;
using System;
using System.Xml.Linq;
using System.Windows.Controls;

namespace SmartTweezers_BT_Util
{
    class SettingsUtil
    {
        UIManager ui;

        public SettingsUtil (UIManager ui)
        {
            this.ui = ui;
        }

        /// <summary>
        /// Builds the folder path on each get, as
        /// LocalApplicationData\SmartTweezers_BT_Util\Profiles, so callers such as
        /// GetStoredProfiles can enumerate it without checking that it exists first.
        /// </summary>
        public string AppStoreProfileFolder
        {
            get
            {
                string AppStoreProfileFolder = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData),
                        "SmartTweezers_BT_Util",
                        "Profiles");
                // Creates the folder on first use. CreateDirectory also creates any missing parent
                // folders, so a new user profile ends up with the full chain.
                if (!Directory.Exists (AppStoreProfileFolder))
                {
                    Directory.CreateDirectory (AppStoreProfileFolder);
                }

                return AppStoreProfileFolder;
            }
        }

        public void Store ()
        {
        }

        public void Update ()
        {
        }

        /// <summary>
        /// Serializes every field that Read understands into a new document and writes it to path.
        /// The whole file is rebuilt each time, so no earlier content is merged in.
        /// </summary>
        public void SaveAs (string path, SmartTweezers_BT_Util.Properties.Settings settings)
        {
            XNamespace deviceNS = "http://www.device.example/v1";
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            XNamespace xsdNS = "http://www.device.example/v1/ST_settings.xsd";

            // The root and all child names are created without a namespace, and Read looks
            // elements up by these plain names.
            XDocument document = new XDocument (new XElement ("ST_Settings"));

            // Non-string values are written in XML form, so a bool becomes "true" or "false".
            // Read's bool.Parse accepts this because it ignores case. A null string adds no
            // content, which yields an empty element that Read returns as "".
            document.Root.Add(new XElement("serialPort", settings.SerialPort));
            document.Root.Add(new XElement("addTimestamp", settings.AddTimestamp));
            document.Root.Add(new XElement("outputFolder", settings.OutputFolder));
            document.Root.Add(new XElement("filePrefix", settings.FilePrefix));
            document.Root.Add(new XElement("audioCue", settings.AudioCue));
            document.Root.Add(new XElement("showSetDevice", settings.ShowSetDevice));
            document.Root.Add(new XElement("showTraceExchange", settings.ShowTraceExchange));

            // Each alert is one element with a type key (R, C, L, LS, CS), an enabled flag in an
            // attribute, and value, multiplier and tolerance as child elements. Read dispatches on
            // the type key, so these keys must match the ones it tests for.
            XElement alerts = new XElement("alerts");
            alerts.Add(new XElement("alert",
                                    new XAttribute("type", "R"),
                                    new XAttribute("enabled", settings.R_AlertEnabled),
                                    new XAttribute("drop", settings.R_DropAll),
                                    new XElement("value", settings.R_AlertValue),
                                    new XElement("multiplier", settings.R_AlertMultiplier),
                                    new XElement("tolerance", settings.R_AlertTolerance)));
            alerts.Add(new XElement("alert",
                                    new XAttribute("type", "C"),
                                    new XAttribute("enabled", settings.C_AlertEnabled),
                                    new XAttribute("drop", settings.C_DropAll),
                                    new XElement("value", settings.C_AlertValue),
                                    new XElement("multiplier", settings.C_AlertMultiplier),
                                    new XElement("tolerance", settings.C_AlertTolerance)));
            alerts.Add(new XElement("alert",
                                    new XAttribute("type", "L"),
                                    new XAttribute("enabled", settings.L_AlertEnabled),
                                    new XAttribute("drop", settings.L_DropAll),
                                    new XElement("value", settings.L_AlertValue),
                                    new XElement("multiplier", settings.L_AlertMultiplier),
                                    new XElement("tolerance", settings.L_AlertTolerance)));

            // The LS and CS alerts carry a mode attribute in place of drop. A null type is written
            // as "-" because XAttribute does not accept a null value, so Read later gets "-" back
            // rather than null.
            alerts.Add (new XElement ("alert",
                                    new XAttribute ("type", "LS"),
                                    new XAttribute ("enabled", settings.L_Sec_AlertEnabled),
                                    new XAttribute ("mode", settings.L_Sec_AlertType ?? "-"),
                                    new XElement ("value", settings.L_Sec_AlertValue),
                                    new XElement ("multiplier", settings.L_Sec_AlertMultiplier),
                                    new XElement ("tolerance", settings.L_Sec_AlertTolerance)));

            alerts.Add (new XElement ("alert",
                                    new XAttribute ("type", "CS"),
                                    new XAttribute ("enabled", settings.C_Sec_AlertEnabled),
                                    new XAttribute ("mode", settings.C_Sec_AlertType ?? "-"),
                                    new XElement ("value", settings.C_Sec_AlertValue),
                                    new XElement ("multiplier", settings.C_Sec_AlertMultiplier),
                                    new XElement ("tolerance", settings.C_Sec_AlertTolerance)));

            // Each preset is an empty element whose type key (M, F, V, S, H, P, D) picks the
            // Device_ setting and whose value attribute holds that setting's text.
            XElement presets = new XElement("presets");
            presets.Add(new XElement("preset",
                                    new XAttribute("type", "M"),
                                    new XAttribute("value", settings.Device_M)));
            presets.Add(new XElement("preset",
                                    new XAttribute("type", "F"),
                                    new XAttribute("value", settings.Device_F)));
            presets.Add(new XElement("preset",
                                    new XAttribute("type", "V"),
                                    new XAttribute("value", settings.Device_V)));
            presets.Add(new XElement("preset",
                                    new XAttribute("type", "S"),
                                    new XAttribute("value", settings.Device_S)));
            presets.Add(new XElement("preset",
                                    new XAttribute("type", "H"),
                                    new XAttribute("value", settings.Device_H)));
            presets.Add(new XElement("preset",
                                    new XAttribute("type", "P"),
                                    new XAttribute("value", settings.Device_P)));
            presets.Add(new XElement("preset",
                                    new XAttribute("type", "D"),
                                    new XAttribute("value", settings.Device_D)));

            document.Root.Add(alerts);
            document.Root.Add(presets);
                    
            // Saving replaces any existing file at path.
            document.Save(path);
        }

        /// <summary>
        /// Loads a profile written by SaveAs into a new Settings object. Any setting the file does
        /// not mention keeps the default that the new Settings object has.
        /// </summary>
        public SmartTweezers_BT_Util.Properties.Settings Read(string path)
        {
            XDocument document = XDocument.Load(path);

            SmartTweezers_BT_Util.Properties.Settings settings = new Properties.Settings();
            // These four elements are required. Element returns null when a name is absent, so
            // reading Value on it throws NullReferenceException, and bool.Parse throws
            // FormatException on text other than true or false.
            settings.SerialPort = document.Root.Element("serialPort").Value;
            settings.AddTimestamp = bool.Parse(document.Root.Element("addTimestamp").Value);
            settings.OutputFolder = document.Root.Element("outputFolder").Value;
            settings.FilePrefix = document.Root.Element("filePrefix").Value;

            // These three flags are checked for presence first, so a file without them still loads
            // and the flags keep their defaults.
            if (document.Root.Element("audioCue") != null)
                settings.AudioCue = bool.Parse(document.Root.Element("audioCue").Value);
            if (document.Root.Element("showSetDevice") != null)
                settings.ShowSetDevice = bool.Parse(document.Root.Element("showSetDevice").Value);
            if (document.Root.Element("showTraceExchange") != null)
                settings.ShowTraceExchange = bool.Parse(document.Root.Element("showTraceExchange").Value);

            // Descendants matches alert elements anywhere in the document, not only under alerts.
            // When two alerts share a type, the later one wins, and types that match no branch are
            // skipped. Missing attributes or child elements inside a matched alert throw.
            foreach (XElement element in document.Descendants("alert"))
            {
                if (element.Attribute("type").Value == "R")
                {
                    settings.R_AlertEnabled = bool.Parse(element.Attribute("enabled").Value);
                    settings.R_DropAll = bool.Parse(element.Attribute("drop").Value);
                    settings.R_AlertValue = element.Element("value").Value;
                    settings.R_AlertMultiplier = element.Element("multiplier").Value;
                    settings.R_AlertTolerance = element.Element("tolerance").Value;
                }
                else if (element.Attribute("type").Value == "C")
                {
                    settings.C_AlertEnabled = bool.Parse(element.Attribute("enabled").Value);
                    settings.C_DropAll = bool.Parse(element.Attribute("drop").Value);
                    settings.C_AlertValue = element.Element("value").Value;
                    settings.C_AlertMultiplier = element.Element("multiplier").Value;
                    settings.C_AlertTolerance = element.Element("tolerance").Value;
                }
                else if (element.Attribute("type").Value == "L")
                {
                    settings.L_AlertEnabled = bool.Parse(element.Attribute("enabled").Value);
                    settings.L_DropAll = bool.Parse(element.Attribute("drop").Value);
                    settings.L_AlertValue = element.Element("value").Value;
                    settings.L_AlertMultiplier = element.Element("multiplier").Value;
                    settings.L_AlertTolerance = element.Element("tolerance").Value;
                } else if (element.Attribute("type").Value == "LS")
                {
                    // LS and CS read mode instead of drop, so the mode text comes back exactly as
                    // saved, including "-".
                    settings.L_Sec_AlertEnabled = bool.Parse (element.Attribute ("enabled").Value);
                    settings.L_Sec_AlertType = element.Attribute ("mode").Value;
                    settings.L_Sec_AlertValue = element.Element ("value").Value;
                    settings.L_Sec_AlertMultiplier = element.Element ("multiplier").Value;
                    settings.L_Sec_AlertTolerance = element.Element ("tolerance").Value;
                } else if (element.Attribute ("type").Value == "CS")
                {
                    settings.C_Sec_AlertEnabled = bool.Parse (element.Attribute ("enabled").Value);
                    settings.C_Sec_AlertType = element.Attribute ("mode").Value;
                    settings.C_Sec_AlertValue = element.Element ("value").Value;
                    settings.C_Sec_AlertMultiplier = element.Element ("multiplier").Value;
                    settings.C_Sec_AlertTolerance = element.Element ("tolerance").Value;
                }
            }

            // Presets follow the same rule as alerts: the last entry with a given type key wins,
            // unknown keys are ignored, and a preset without a value attribute throws.
            foreach (XElement element in document.Descendants("preset"))
            {
                if (element.Attribute("type").Value == "M")
                {
                    settings.Device_M = element.Attribute("value").Value;
                }
                else if (element.Attribute("type").Value == "F")
                {
                    settings.Device_F = element.Attribute("value").Value;
                }
                else if (element.Attribute("type").Value == "V")
                {
                    settings.Device_V = element.Attribute("value").Value;
                }
                else if (element.Attribute("type").Value == "S")
                {
                    settings.Device_S = element.Attribute("value").Value;
                }
                else if (element.Attribute("type").Value == "H")
                {
                    settings.Device_H = element.Attribute("value").Value;
                }
                else if (element.Attribute("type").Value == "P")
                {
                    settings.Device_P = element.Attribute("value").Value;
                }
                else if (element.Attribute("type").Value == "D")
                {
                    settings.Device_D = element.Attribute("value").Value;
                }
            }

            return settings;
        }

        /// <summary>
        /// Returns one ListBoxItem per .xml file directly in the profile folder, captioned with the
        /// file name minus its extension, for example Bench.xml becomes Bench. Subfolders are not
        /// searched, the order follows the file system's enumeration, and an empty folder gives an
        /// empty list.
        /// </summary>
        public List<ListBoxItem> GetStoredProfiles ()
        {
            List<ListBoxItem> list = new List<ListBoxItem> ();

            foreach (string profilePath in Directory.EnumerateFiles (AppStoreProfileFolder, "*.xml"))
            {
                list.Add (new ListBoxItem { Content = Path.GetFileNameWithoutExtension (profilePath) });
            }

            return list;
        }
    }
}
