/*
 * Converts Properties.Settings to and from an XML profile rooted at ST_Settings, and lists the
 * profile files kept in a per-user folder. SaveAs writes the general options as child elements,
 * then five alert blocks told apart by a type attribute, then seven device presets. Read builds a
 * new Settings object from the same layout and matches alerts and presets by that type attribute.
 * A profile round-trips only while the element and attribute names in both methods stay identical.
 */
using SmartTweezers_BT_Util.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace SmartTweezers_BT_Util.Manager
{
    class SettingsUtil
    {
        UIManager ui;
        public SettingsUtil(UIManager ui)
        {
            this.ui = ui;
        }

        /// <summary>
        /// Computed on each read: the Profiles folder under the user's local application data,
        /// created if missing, so callers can enumerate it without checking first.
        /// </summary>
        public string AppStoreProfileFolder
        {
            get
            {
                var userDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartTweezers_BT_Util", "Profiles");
                
                if (!Directory.Exists(userDirectory))
                {
                    Directory.CreateDirectory(userDirectory);
                }

                return userDirectory;
            }
        }
        public void Store()
        {
        }

        public void Update()
        {
        }

        /// <summary>
        /// Overwrites any file at path. Boolean settings are written as "true" or "false", which
        /// Boolean.Parse in Read accepts; a null string setting becomes an empty element and reads
        /// back as an empty string.
        /// </summary>
        public void SaveAs(string path, Properties.Settings settings)
        {

            XNamespace ns = "http://www.schemas.example/v1";
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            XNamespace ns_location = "http://www.schemas.example/v1/ST_settings.xsd";

            var xDoc = new XDocument(
                new XElement("ST_Settings")
            );

            xDoc.Root.Add(new XElement("serialPort", settings.SerialPort));
            xDoc.Root.Add(new XElement("addTimestamp", settings.AddTimestamp));
            xDoc.Root.Add(new XElement("outputFolder", settings.OutputFolder));
            xDoc.Root.Add(new XElement("filePrefix", settings.FilePrefix));

            xDoc.Root.Add(new XElement("audioCue", settings.AudioCue));
            xDoc.Root.Add(new XElement("showSetDevice", settings.ShowSetDevice));
            xDoc.Root.Add(new XElement("showTraceExchange", settings.ShowTraceExchange));
            xDoc.Root.Add(new XElement("dontLookFor", settings.DontLook));

            // R, C and L alerts store a drop attribute, while the secondary LS and CS alerts store
            // a mode attribute instead; Read expects exactly that split.
            var alerts = new XElement("alerts");
            alerts.Add(new XElement("alert",
                    new XAttribute("type", "R"),
                    new XAttribute("enabled", settings.R_AlertEnabled),
                    new XAttribute("drop", settings.R_DropAll),
                    new XElement("value", settings.R_AlertValue),
                    new XElement("multiplier", settings.R_AlertMultiplier),
                    new XElement("tolerance", settings.R_AlertTolerance)
                )
            );
            alerts.Add(new XElement("alert",
                    new XAttribute("type", "C"),
                    new XAttribute("enabled", settings.C_AlertEnabled),
                    new XAttribute("drop", settings.C_DropAll),
                    new XElement("value", settings.C_AlertValue),
                    new XElement("multiplier", settings.C_AlertMultiplier),
                    new XElement("tolerance", settings.C_AlertTolerance)
                )
            );
            alerts.Add(new XElement("alert",
                    new XAttribute("type", "L"),
                    new XAttribute("enabled", settings.L_AlertEnabled),
                    new XAttribute("drop", settings.L_DropAll),
                    new XElement("value", settings.L_AlertValue),
                    new XElement("multiplier", settings.L_AlertMultiplier),
                    new XElement("tolerance", settings.L_AlertTolerance)
                )
            );
            alerts.Add(new XElement("alert",
                    new XAttribute("type", "LS"),
                    new XAttribute("enabled", settings.L_Sec_AlertEnabled),
                    new XAttribute("mode", settings.L_Sec_AlertType ?? "-"),
                    new XElement("value", settings.L_Sec_AlertValue),
                    new XElement("multiplier", settings.L_Sec_AlertMultiplier),
                    new XElement("tolerance", settings.L_Sec_AlertTolerance)
                )
            );
            alerts.Add(new XElement("alert",
                    new XAttribute("type", "CS"),
                    new XAttribute("enabled", settings.C_Sec_AlertEnabled),
                    new XAttribute("mode", settings.C_Sec_AlertType ?? "-"),
                    new XElement("value", settings.C_Sec_AlertValue),
                    new XElement("multiplier", settings.C_Sec_AlertMultiplier),
                    new XElement("tolerance", settings.C_Sec_AlertTolerance)
                )
            );
            // Each preset is one element whose type letter selects the Device_ setting and whose
            // value attribute holds it.
            XElement presets = new XElement("presets");
            presets.Add(new XElement("preset",
                    new XAttribute("type", "M"),
                    new XAttribute("value", settings.Device_M))
                );
            presets.Add(new XElement("preset",
                     new XAttribute("type", "F"),
                     new XAttribute("value", settings.Device_F))
                 );
            presets.Add(new XElement("preset",
                     new XAttribute("type", "V"),
                     new XAttribute("value", settings.Device_V))
                 );
            presets.Add(new XElement("preset",
                     new XAttribute("type", "S"),
                     new XAttribute("value", settings.Device_S))
                 );
            presets.Add(new XElement("preset",
                     new XAttribute("type", "H"),
                     new XAttribute("value", settings.Device_H))
                 );
            presets.Add(new XElement("preset",
                     new XAttribute("type", "P"),
                     new XAttribute("value", settings.Device_P))
                 );
            presets.Add(new XElement("preset",
                     new XAttribute("type", "D"),
                     new XAttribute("value", settings.Device_D))
                 );

            xDoc.Root.Add(alerts);
            xDoc.Root.Add(presets);

            // SaveOptions.None keeps the indentation in the written file.
            xDoc.Save(path, SaveOptions.None);
        }

        public Properties.Settings Read(string path)
        {
            // Load throws if the file is missing or is not well-formed XML.
            var xDoc = XDocument.Load(path);
            // Starts from a fresh Settings, so anything the file lacks keeps that object's default
            // values, not the caller's current settings.
            Properties.Settings result = new Properties.Settings();
            // serialPort, addTimestamp, outputFolder and filePrefix are required: a missing one
            // makes Element return null and the Value access throws. A non-boolean addTimestamp
            // throws FormatException.
            result.SerialPort = xDoc.Root.Element("serialPort").Value;
            result.AddTimestamp = Boolean.Parse(xDoc.Root.Element("addTimestamp").Value);
            result.OutputFolder = xDoc.Root.Element("outputFolder").Value;
            result.FilePrefix = xDoc.Root.Element("filePrefix").Value;

            // These four options are optional and are parsed only when present.
            if (xDoc.Root.Element("audioCue") != null)
            { result.AudioCue = Boolean.Parse(xDoc.Root.Element("audioCue").Value); }

            if (xDoc.Root.Element("showSetDevice") != null)
            { result.ShowSetDevice = Boolean.Parse(xDoc.Root.Element("showSetDevice").Value); }

            if (xDoc.Root.Element("showTraceExchange") != null)
            { result.ShowTraceExchange = Boolean.Parse(xDoc.Root.Element("showTraceExchange").Value); }

            if (xDoc.Root.Element("dontLookFor") != null)
            { result.DontLook = Boolean.Parse(xDoc.Root.Element("dontLookFor").Value); }

            // Descendants finds alert elements at any depth. Each needs a type attribute; an
            // unknown type is ignored, and when a type appears twice the later element wins.
            foreach (var alert in xDoc.Descendants("alert"))
            {
                if (alert.Attribute("type").Value == "R")
                {
                    // Within a known type, every attribute and child element read here must be
                    // present, or the access throws.
                    result.R_AlertEnabled = Boolean.Parse(alert.Attribute("enabled").Value);
                    result.R_DropAll = Boolean.Parse(alert.Attribute("drop").Value);
                    result.R_AlertValue = alert.Element("value").Value;
                    result.R_AlertMultiplier = alert.Element("multiplier").Value;
                    result.R_AlertTolerance = alert.Element("tolerance").Value;
                }
                else if (alert.Attribute("type").Value == "C")
                {
                    result.C_AlertEnabled = Boolean.Parse(alert.Attribute("enabled").Value);
                    result.C_DropAll = Boolean.Parse(alert.Attribute("drop").Value);
                    result.C_AlertValue = alert.Element("value").Value;
                    result.C_AlertMultiplier = alert.Element("multiplier").Value;
                    result.C_AlertTolerance = alert.Element("tolerance").Value;
                }
                else if (alert.Attribute("type").Value == "L")
                {
                    result.L_AlertEnabled = Boolean.Parse(alert.Attribute("enabled").Value);
                    result.L_DropAll = Boolean.Parse(alert.Attribute("drop").Value);
                    result.L_AlertValue = alert.Element("value").Value;
                    result.L_AlertMultiplier = alert.Element("multiplier").Value;
                    result.L_AlertTolerance = alert.Element("tolerance").Value;
                }
                else if (alert.Attribute("type").Value == "LS")
                {
                    result.L_Sec_AlertEnabled = Boolean.Parse(alert.Attribute("enabled").Value);
                    result.L_Sec_AlertType = alert.Attribute("mode").Value;
                    result.L_Sec_AlertValue = alert.Element("value").Value;
                    result.L_Sec_AlertMultiplier = alert.Element("multiplier").Value;
                    result.L_Sec_AlertTolerance = alert.Element("tolerance").Value;
                }
                else if (alert.Attribute("type").Value == "CS")
                {
                    result.C_Sec_AlertEnabled = Boolean.Parse(alert.Attribute("enabled").Value);
                    result.C_Sec_AlertType = alert.Attribute("mode").Value;
                    result.C_Sec_AlertValue = alert.Element("value").Value;
                    result.C_Sec_AlertMultiplier = alert.Element("multiplier").Value;
                    result.C_Sec_AlertTolerance = alert.Element("tolerance").Value;
                }
            }

            // Same matching as for alerts: unknown type letters are skipped and a repeated letter
            // overwrites the earlier one.
            foreach (var element in xDoc.Descendants("preset"))
            {
                if (element.Attribute("type").Value == "M") result.Device_M = element.Attribute("value").Value;
                else if (element.Attribute("type").Value == "F") result.Device_F = element.Attribute("value").Value;
                else if (element.Attribute("type").Value == "V") result.Device_V = element.Attribute("value").Value;
                else if (element.Attribute("type").Value == "S") result.Device_S = element.Attribute("value").Value;
                else if (element.Attribute("type").Value == "H") result.Device_H = element.Attribute("value").Value;
                else if (element.Attribute("type").Value == "P") result.Device_P = element.Attribute("value").Value;
                else if (element.Attribute("type").Value == "D") result.Device_D = element.Attribute("value").Value;
            }

            return result;
        }

        /// <summary>
        /// Lists names only: each *.xml file becomes a ListBoxItem whose Content is the file name
        /// without its extension, so foo.xml shows as foo. The files are not opened here.
        /// </summary>
        public List<ListBoxItem> GetStoredProfiles()
        {
            var result = new List<ListBoxItem>();
            // Reading the property makes sure the folder exists before it is enumerated.
            var store = AppStoreProfileFolder;

            // The list follows the file system's enumeration order and is not sorted.
            foreach (var profile in Directory.EnumerateFiles(store, "*.xml"))
            {
                result.Add(new ListBoxItem()
                {
                    Content = Path.GetFileNameWithoutExtension(profile),
                });
            }

            return result;
        }
    }
}
