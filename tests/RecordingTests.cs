/*
 * Checks CsvFileManager recording: the file name, the header, the row layout, pausing, Finish and
 * failed creates. Each test gets a fresh temporary folder. Dispose calls Finish before deleting
 * that folder, so an open file does not block the delete. Rows come from ReadingTests.Parse with
 * alert fields set by hand.
 */
using SmartTweezers_BT_Util.Data;
using SmartTweezers_BT_Util.Manager;
using System;
using System.IO;
using Xunit;

namespace SmartTweezers_BT_Util.Tests
{
    public class RecordingTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// The header is on by default here, and one test turns it off before Create.
        /// </summary>
        private readonly CsvFileManager csv = new CsvFileManager() { AddHeader = true };

        public void Dispose()
        {
            csv.Finish();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RecordsHeaderAndRows()
        {
            Assert.True(csv.Create(folder, "run"));
            string file = csv.Filename;
            // The name is the prefix, then the date as yyyyMMdd and the time as HHmmss, joined by
            // underscores.
            Assert.Matches(@"^run_\d{8}_\d{6}\.csv$", Path.GetFileName(file));

            ReceivedData stamped = ReadingTests.Parse("R4.7k,Q12.5,1kHz,0.6,S,,N,,;");
            stamped.Timestamp = new DateTime(2024, 1, 5, 9, 30, 12);
            // With true the timestamp fills the first column; the false call below leaves it
            // empty.
            csv.AddMeasurment(stamped, true);
            var marked = ReadingTests.Parse("C4.7uF,R3.2k,100Hz,1.0,P,2.5,N,,;");
            marked.Mark = true;
            marked.AlertValue = "4.7";
            marked.AlertMultiplier = "μF";
            marked.AlertTolerance = "5";
            marked.MarkSec = false;
            marked.AlertTolerance_Sec_Calc = "12.5";
            marked.AlertValue_Sec = "3";
            marked.AlertMultiplier_Sec = "kΩ";
            marked.AlertTolerance_Sec = "10";
            csv.AddMeasurment(marked, false);
            csv.Finish();

            string[] lines = File.ReadAllLines(file);
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("Timestamp,Primary Mode,Primary Value,Primary Unit,", lines[0]);
            // Units are written in ASCII, so Ω becomes R and μ becomes u. A row without alert data
            // ends in empty columns, making 22 in all.
            Assert.Equal("2024-01-05 09:30:12,R,4.7,kR,Q,12.5,,1,kHz,0.6,S,N,,,,,,,,,,", lines[1]);
            // Mark true writes PASS and MarkSec false writes FAIL, each followed by its alert
            // value, unit and tolerance.
            Assert.Equal(",C,4.7,uF,R,3.2,kR,100,Hz,1.0,P,N,2.5,PASS,4.7,uF,5,12.5,FAIL,3,kR,10", lines[2]);
        }

        [Fact]
        public void PauseDropsRowsAndFinishStops()
        {
            csv.AddHeader = false;
            csv.Create(folder, "");
            string file = csv.Filename;

            csv.IsPaused = true;
            csv.AddMeasurment(ReadingTests.Parse("R1,,,,,,"), false);
            csv.IsPaused = false;
            csv.AddMeasurment(ReadingTests.Parse("R2,,,,,,"), false);
            csv.Finish();
            csv.AddMeasurment(ReadingTests.Parse("R3,,,,,,"), false);

            Assert.False(csv.IsRecording);
            // Only the R2 row is kept: the paused row and the row after Finish are dropped, and
            // its 18 trailing commas fill the 22 columns.
            Assert.Equal(new[] { ",R,2,R" + new string(',', 18) }, File.ReadAllLines(file));
        }

        [Fact]
        public void CreateWhileRecordingThrows()
        {
            csv.Create(folder, "a");
            // A second Create while recording throws InvalidOperationException rather than
            // returning false.
            Assert.Throws<InvalidOperationException>(() => csv.Create(folder, "b"));
        }

        [Fact]
        public void HeaderThatCannotBeWrittenFailsTheCreate()
        {
            // The names of this second and the next two lead to a device that is always full.
            for (int s = 0; s < 3; s++)
                File.CreateSymbolicLink(Path.Combine(folder, $"full_{DateTime.Now.AddSeconds(s):yyyyMMdd_HHmmss}.csv"), "/dev/full");

            // When the header cannot be written, Create returns false and recording stays off.
            Assert.False(csv.Create(folder, "full"));
            Assert.False(csv.IsRecording);
        }

        [Fact]
        public void CreateIntoMissingFolderFails()
        {
            // Create does not make the folder: it returns false and Filename stays empty.
            Assert.False(csv.Create(Path.Combine(folder, "missing"), "a"));
            Assert.Equal(string.Empty, csv.Filename);
            Assert.False(csv.IsRecording);
        }
    }
}
