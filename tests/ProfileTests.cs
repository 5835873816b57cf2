/*
 * Checks that SettingsUtil writes a Settings profile to an XML file and reads it back, and how
 * Read treats elements that are absent. Each test gets its own temporary file path, which Dispose
 * deletes. The first test round-trips a fully filled Settings through SaveAs and Read. The other
 * two write the XML by hand: one shows that optional elements fall back to their defaults, and the
 * other shows that leaving out filePrefix makes Read throw.
 */
using SmartTweezers_BT_Util.Manager;
using SmartTweezers_BT_Util.Properties;
using System;
using System.IO;
using Xunit;

namespace SmartTweezers_BT_Util.Tests
{
    public class ProfileTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the Guid name gives every test a file of
        /// its own.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        /// <summary>
        /// These tests show that SaveAs and Read work with the null argument.
        /// </summary>
        private readonly SettingsUtil profiles = new SettingsUtil(null);

        public void Dispose()
        {
            // File.Delete does not throw when the file is missing, so a test that never wrote the
            // file still cleans up.
            File.Delete(path);
        }

        [Fact]
        public void SavedProfileReadsBack()
        {
            // R_DropAll, C_AlertEnabled and C_Sec_AlertEnabled are left false, so the asserts
            // below also check that false values read back as false.
            var saved = new Settings()
            {
                SerialPort = "COM7", AddTimestamp = true, OutputFolder = "out", FilePrefix = "run",
                AudioCue = true, ShowSetDevice = true, ShowTraceExchange = true, DontLook = true,
                R_AlertEnabled = true, R_AlertValue = "4.7", R_AlertMultiplier = "1000", R_AlertTolerance = "5",
                C_DropAll = true, L_AlertEnabled = true, L_AlertValue = "10", L_AlertMultiplier = "0.000001", L_AlertTolerance = "1",
                L_Sec_AlertEnabled = true, L_Sec_AlertType = "Q", L_Sec_AlertValue = "20",
                C_Sec_AlertType = "D", C_Sec_AlertTolerance = "2",
                Device_M = "MB", Device_F = "FC", Device_V = "VA", Device_S = "S1", Device_H = "HB", Device_P = "PC", Device_D = "D1",
            };
            profiles.SaveAs(path, saved);

            Settings read = profiles.Read(path);
            Assert.Equal(("COM7", true, "out", "run"), (read.SerialPort, read.AddTimestamp, read.OutputFolder, read.FilePrefix));
            Assert.True(read.AudioCue && read.ShowSetDevice && read.ShowTraceExchange && read.DontLook);
            Assert.Equal((true, false, "4.7", "1000", "5"), (read.R_AlertEnabled, read.R_DropAll, read.R_AlertValue, read.R_AlertMultiplier, read.R_AlertTolerance));
            Assert.Equal((false, true), (read.C_AlertEnabled, read.C_DropAll));
            Assert.Equal((true, "10", "0.000001", "1"), (read.L_AlertEnabled, read.L_AlertValue, read.L_AlertMultiplier, read.L_AlertTolerance));
            Assert.Equal((true, "Q", "20"), (read.L_Sec_AlertEnabled, read.L_Sec_AlertType, read.L_Sec_AlertValue));
            Assert.Equal((false, "D", "2"), (read.C_Sec_AlertEnabled, read.C_Sec_AlertType, read.C_Sec_AlertTolerance));
            Assert.Equal("MB FC VA S1 HB PC D1", string.Join(" ", read.Device_M, read.Device_F, read.Device_V, read.Device_S, read.Device_H, read.Device_P, read.Device_D));
        }

        [Fact]
        public void ProfileWithoutOptionalElementsKeepsDefaults()
        {
            // Only the four leading elements are written, and outputFolder is an empty
            // self-closing element.
            File.WriteAllText(path, "<ST_Settings><serialPort>COM3</serialPort><addTimestamp>true</addTimestamp><outputFolder /><filePrefix>p</filePrefix></ST_Settings>");

            Settings read = profiles.Read(path);
            Assert.Equal(("COM3", true, "p"), (read.SerialPort, read.AddTimestamp, read.FilePrefix));
            // Every flag missing from the file reads as false, and the device strings read as
            // empty.
            Assert.False(read.AudioCue || read.ShowSetDevice || read.ShowTraceExchange || read.DontLook || read.R_AlertEnabled);
            Assert.Equal("", read.Device_M);
        }

        [Fact]
        public void ProfileWithoutRequiredElementThrows()
        {
            // The same file as above, but without filePrefix.
            File.WriteAllText(path, "<ST_Settings><serialPort>COM3</serialPort><addTimestamp>true</addTimestamp><outputFolder /></ST_Settings>");

            // The missing element surfaces as a NullReferenceException, not as a format error, and
            // the test holds Read to that.
            Assert.Throws<NullReferenceException>(() => profiles.Read(path));
        }
    }
}
