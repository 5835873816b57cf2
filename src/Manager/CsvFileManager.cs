/*
 * Records measurements to a CSV file named from the current time, in a chosen folder. Create
 * builds the name, opens the file and may write a header row. AddMeasurment flattens one
 * ReceivedData into a 22-cell row and hands it to WriteLine, which appends it as UTF-8 and flushes
 * at once. Finish clears the state and releases the stream through Dispose. Every write is skipped
 * unless Create succeeded, and IsPaused skips rows while keeping the file open.
 */
using SmartTweezers_BT_Util.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;


namespace SmartTweezers_BT_Util.Manager
{
    public class CsvFileManager : IDisposable
    {
        #region Public Properties

        public string Filename
        {
            get; private set;
        }

        public bool IsRecording
        {
            get; private set;
        }

        /// <summary>
        /// While true, WriteLine drops rows instead of buffering them; Create and Finish both reset
        /// it to false.
        /// </summary>
        public bool IsPaused
        {
            get; set;
        }

        /// <summary>
        /// Read only by Create, so it must be set before Create to get a header row; neither Create
        /// nor Finish resets it.
        /// </summary>
        public bool AddHeader
        {
            get; set;
        }
        #endregion

        #region Private Fields
        private string prefix = string.Empty;
        private string outputFolder = string.Empty;

        /// <summary>
        /// Open only between a successful Create and the next Finish or Dispose; null otherwise.
        /// </summary>
        private FileStream writer = null;
        #endregion

        #region Public Methods
        public CsvFileManager()
        {

        }

        public bool Create(string outputFolder, string prefix)
        {
            // A second Create while recording throws rather than abandoning the open file.
            if (IsRecording)
                throw new InvalidOperationException("Already recording.");

            this.outputFolder = outputFolder;
            this.prefix = prefix;

            IsRecording = false;
            IsPaused = false;

         
            Filename = GenerateFileName();

            try
            {
                // attempt to create the file
                this.writer = File.Create(Filename);
                
                // Set before the header is written because WriteLine ignores data unless
                // IsRecording is true; in the reverse order the header row would be skipped.
                IsRecording = true;

                // add the headers
                if (AddHeader)
                    WriteHeaders();
            }
            catch
            {
                // If the file cannot be created or its header row written, the manager is not
                // recording, and the filename is cleared so callers never see a path for it.
                IsRecording = false;
                Filename = string.Empty;
                Dispose();
            }

            // True only when the file was opened and, if requested, the header row was written
            // without an exception.
            return IsRecording;
        }

        public void Finish()
        {
            IsRecording = false;
            IsPaused = false;
            Filename = string.Empty;

            Dispose();
        }

        public void WriteLine(string data)
        {
            if (!IsRecording)
                return;

            if (IsPaused)
                return;

            if (writer != null && writer.CanWrite)
            {
                // write the data
                byte[] content = new UTF8Encoding().GetBytes(data + Environment.NewLine);

                writer.Write(content, 0, content.Length);
                // Flushing after every row puts it on disk at once, so rows already written
                // survive if the program stops without calling Finish.
                writer.Flush();
            }
        }

        /// <summary>
        /// The row has 22 cells in the same order as the WriteHeaders columns: 13 reading cells, 4
        /// primary alert cells and 5 secondary alert cells. Empty strings hold the places of absent
        /// values so the columns stay aligned.
        /// </summary>
        public void AddMeasurment(ReceivedData data, bool addTimestamp)
        {
            string raw = data.Raw.Trim();

            int index = raw.IndexOf(";");
            if (index != -1)
                raw = raw.Substring(0, index);

            List<string> items = new List<string>();

            if (addTimestamp)
                items.Add(data.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
            else
                items.Add(string.Empty);
            items.Add(data.primary.mode);

            items.Add(data.primary.measured_value);
            // For example multiplier "k" and unit "Ω" give "kR". A blank multiplier leaves the
            // unit untouched here, and the row-wide replace below still converts it.
            items.Add(string.IsNullOrWhiteSpace(data.primary.multiplier) ? data.primary.unit : data.primary.multiplier.Replace("μ", "u") + data.primary.unit.Replace("Ω", "R"));

            items.Add(data.secondary.mode);
            items.Add(data.secondary.measured_value);
            items.Add(string.IsNullOrWhiteSpace(data.secondary.multiplier) ? data.secondary.unit : data.secondary.multiplier.Replace("μ", "u") + data.secondary.unit.Replace("Ω", "R"));

            items.Add(data.freq.measured_value);
            items.Add(data.freq.multiplier + data.freq.unit);

            items.Add(data.signal.measured_value);
            items.Add(data.mode.text_parameter);
            items.Add(data.nullmode.text_parameter);

            items.Add(data.tolerance.measured_value);

            // No primary mark means no primary alert result, so four empty cells keep the
            // secondary block in its own columns.
            if (!data.Mark.HasValue)
            {
                items.Add(string.Empty);
                items.Add(string.Empty);
                items.Add(string.Empty);
                items.Add(string.Empty);
            }
            else
            {
                items.Add(data.Mark.Value ? "PASS" : "FAIL");
                items.Add(data.AlertValue);
                items.Add(data.AlertMultiplier);
                items.Add(data.AlertTolerance);
            }

            // The secondary block has five columns, so the empty branch adds five cells.
            if (!data.MarkSec.HasValue)
            {
                items.Add(string.Empty);
                items.Add(string.Empty);
                items.Add(string.Empty);
                items.Add(string.Empty);
                items.Add(string.Empty);
            }
            else
            {
                items.Add(data.AlertTolerance_Sec_Calc);
                items.Add(data.MarkSec.Value ? "PASS" : "FAIL");
                items.Add(data.AlertValue_Sec);
                items.Add(data.AlertMultiplier_Sec);
                items.Add(data.AlertTolerance_Sec);
            }
            
            // The replace covers every cell, so Ω and μ in mode names or alert values also become
            // R and u.
            string content = string.Join(",", items).Replace("Ω", "R").Replace("μ", "u");
            
            this.WriteLine(content);
        }
        #endregion

        #region Private Methods
        private string GenerateFileName()
        {
            // Uses local time to the second. With prefix "bench" the path is outputFolder joined
            // with bench_, then the date as yyyyMMdd, an underscore, the time as HHmmss and .csv;
            // an empty prefix also drops the first underscore.
            DateTime dt = DateTime.Now;

            // build the filename
            string filename = $"{dt:yyyyMMdd}_{dt:HHmmss}.csv";

            // check if we need the prefix
            if (!string.IsNullOrEmpty(prefix))
                filename = prefix + "_" + filename;

            // return the full filename
            return Path.Combine(outputFolder, filename);
        }

        private void WriteHeaders()
        {
            // These 22 names must stay in step with the cells AddMeasurment appends, including its
            // empty placeholders.
            string[] headers = new string[]
            {
                "Timestamp",
                "Primary Mode",
                "Primary Value",
                "Primary Unit",
                
                "Secondary Mode",
                "Secondary Value",
                "Secondary Unit",

                "Test Frequency",
                "Frequency Unit",

                "Test Voltage",
                "Test Model",
                "NULL Mode",
                "Difference %",

                "Primary Passing Grade",
                "Primary Alert Value",
                "Primary Alert Unit",
                "Primary Alert Tolerance",

                "Secondary Difference %",
                "Secondary Passing Grade",
                "Secondary Alert Value",
                "Secondary Alert Unit",
                "Secondary Alert Tolerance",

            };

            this.WriteLine(string.Join(",", headers));
        }
        #endregion

        /// <summary>
        /// The stream is set to null even if Flush or Close throws, so a later Dispose does
        /// nothing. Rows that could not be written, as on a full disk, are dropped: Close would
        /// fail on them again, yet it still releases the file.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (writer != null)
                {
                    if (writer.CanWrite)
                        writer.Flush();

                    writer.Close();
                    writer.Dispose();
                }
            }
            catch (IOException)
            {
                try { writer.Close(); } catch (IOException) { }
            }
            finally
            {
                writer = null;
            }
        }
    }
}
