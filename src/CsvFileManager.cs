/*
 * Records parsed measurements as comma-separated rows in a file whose name comes from the current
 * time. Create opens the file and may write a header row. AddMeasurment flattens one ReceivedData
 * into a row in the header's column order, and WriteLine appends and flushes that row while
 * recording and not paused. Finish or Dispose closes the file, and recording again needs another
 * Create, which generates a new name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SmartTweezers_BT_Util
{
    public class CsvFileManager : IDisposable
    {
        public string Filename { get; private set; }
        public bool IsRecording { get; private set; }
        /// <summary>
        /// Rows written while paused are dropped, not queued.
        /// </summary>
        public bool IsPaused { get; set; }
        /// <summary>
        /// Read only inside Create, so changing it mid-recording has no effect on the current file.
        /// </summary>
        public bool AddHeader { get; set; }

        /// <summary>
        /// Opened by Create and released by Dispose; null whenever no file is open.
        /// </summary>
        private FileStream writer;

        // Track the user selected folder and filename prefix since the filename
        // will be dynamically generated.
        string prefix = string.Empty;
        string outputFolder = string.Empty;

        /// <summary>
        /// Throws if a recording is already running. Returns false and leaves Filename empty when
        /// the file or its header row cannot be written.
        /// </summary>
        public bool Create(string outputFolder, string prefix)
        {
            if(IsRecording)
            {
                throw new InvalidOperationException("Already recording.");
            }

            this.outputFolder = outputFolder;
            this.prefix = prefix;
            // Cleared before the attempt so a failed create reports false.
            IsRecording = false;
            IsPaused = false;
            // Names resolve to the second, so two Creates within one second get the same path, and
            // File.Create overwrites an existing file.
            Filename = this.GenerateFileName();

            try
            {
                writer = File.Create(Filename);
                IsRecording = true;

                if (AddHeader)
                {
                    // Goes through WriteLine, which writes only when IsRecording is true, so the
                    // line above must run first.
                    WriteHeaders();
                }
            }
            catch
            {
                // A failed header row fails the create too.
                IsRecording = false;
                Filename = string.Empty;
                this.Dispose();
            }
            return IsRecording;
        }

        public void Finish()
        {
            // State is cleared before closing, so WriteLine stops writing at once even if the
            // close fails.
            IsRecording = false;
            IsPaused = false;
            Filename = string.Empty;
            this.Dispose();
        }

        public void WriteLine(string data)
        {
            if(IsRecording == false)
            {
                return;
            }
            if(IsPaused == true)
            {
                return;
            }

            if (writer != null && writer.CanWrite == true)
            {
                // new UTF8Encoding() writes no byte-order mark, and Environment.NewLine gives CRLF
                // on Windows.
                byte[] info = new UTF8Encoding().GetBytes(data + Environment.NewLine);
                writer.Write(info, 0, info.Length);
                // Each row is flushed at once, so earlier rows are already in the file if the
                // program stops later.
                writer.Flush();
            }
        }
        
        /// <summary>
        /// Builds 22 cells in the order WriteHeaders uses. Null Mark and MarkSec leave four and
        /// five empty cells, so every row keeps the same column count.
        /// </summary>
        public void AddMeasurment(ReceivedData data, bool addTimestamp)
        {

            // cut the raw message at the terminating ';'
            string msg = data.Raw.Trim();
            int pos = msg.IndexOf(";");
            if (pos != -1)
            {
                msg = msg.Substring(0,pos);
            }

            
            List<string> record = new List<string>();

            if (addTimestamp)
            {
                // Without a timestamp the first cell is empty but still present, so the columns
                // stay aligned.
                record.Add(data.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            else
            {
                record.Add(string.Empty);
            }
            record.Add(data.primary.mode);
            record.Add(data.primary.measured_value);

            // Joins multiplier and unit, mapping μ to u and Ω to R; for example multiplier "μ" and
            // unit "H" give "uH". With no multiplier the unit is used as is, and the replacements
            // on the joined row convert it later.
            record.Add(string.IsNullOrWhiteSpace(data.primary.multiplier) ? data.primary.unit :
                data.primary.multiplier.Replace("μ", "u") + data.primary.unit.Replace("Ω","R"));

            record.Add(data.secondary.mode);
            record.Add(data.secondary.measured_value);
            record.Add(string.IsNullOrWhiteSpace(data.secondary.multiplier) ? data.secondary.unit :
                data.secondary.multiplier.Replace("μ", "u") + data.secondary.unit.Replace("Ω", "R"));

            record.Add(data.freq.measured_value);
            record.Add(data.freq.multiplier + data.freq.unit);
            record.Add(data.signal.measured_value);

            record.Add(data.mode.text_parameter);
            record.Add(data.nullmode.text_parameter);
            record.Add(data.tolerance.measured_value); // "difference in %"
            if (!data.Mark.HasValue)
            {
                record.Add(string.Empty);
                record.Add(string.Empty);
                record.Add(string.Empty);
                record.Add(string.Empty);
            }
            else
            {
                record.Add(data.Mark.Value ? "PASS" : "FAIL");
                record.Add(data.AlertValue);
                record.Add(data.AlertMultiplier);
                record.Add(data.AlertTolerance);
            }

            if (!data.MarkSec.HasValue)
            {
                record.Add(string.Empty);
                record.Add(string.Empty);
                record.Add(string.Empty);
                record.Add(string.Empty);
                record.Add(string.Empty);
            }
            else
            {
                record.Add(data.AlertTolerance_Sec_Calc); // "calculated from primary and secondary values"
                record.Add(data.MarkSec.Value ? "PASS" : "FAIL");
                record.Add(data.AlertValue_Sec);
                record.Add(data.AlertMultiplier_Sec);
                record.Add(data.AlertTolerance_Sec);
            }
            // Cells are joined without quoting, so a comma inside a value would add a column. Ω
            // and μ are replaced across the whole row, so neither symbol reaches the file.
            string txt = string.Join(",", record).Replace("Ω", "R").Replace("Ω", "R").Replace("μ", "u");

            this.WriteLine(txt);
        }
        private string GenerateFileName()
        {
            DateTime now = DateTime.Now;
            // Gives a name shaped like prefix_yyyyMMdd_HHmmss.csv inside outputFolder; with an
            // empty prefix the prefix and its underscore are left out.
            string filename = string.Format("{0:yyyyMMdd}_{1:HHmmss}.csv", now, now);

            if (!string.IsNullOrEmpty(prefix))
            {
                filename = prefix + "_" + filename;
            }
            return Path.Combine(outputFolder, filename);
        }

        private void WriteHeaders()
        {
            string[] header = { "Timestamp", "Primary Mode", "Primary Value", "Primary Unit",
                                  "Secondary Mode", "Secondary Value", "Secondary Unit",
                                  "Test Frequency", "Frequency Unit",
                                  "Test Voltage",
                                  "Test Model", "NULL Mode",
                                  "Difference %",
                                  "Primary Passing Grade", "Primary Alert Value", "Primary Alert Unit", "Primary Alert Tolerance",
                                  "Secondary Difference %", "Secondary Passing Grade", "Secondary Alert Value", "Secondary Alert Unit", "Secondary Alert Tolerance" };
            this.WriteLine(string.Join(",", header));
        }

        /// <summary>
        /// Can be called more than once, because writer is nulled even if Flush or Close throws.
        /// Buffered data is flushed before closing; rows that could not be written, as on a full
        /// disk, are dropped, and the file is still released.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if(writer != null)
                {
                    if(writer.CanWrite == true)
                    {
                        writer.Flush();
                    }
                    writer.Close();
                    writer.Dispose();
                }
            }
            catch (IOException)
            {
                // Close is retried once, and a second failure is ignored so Dispose never throws
                // an IOException.
                try { writer.Close(); } catch (IOException) { }
            }
            finally
            {
                writer = null;
            }
        }
    }
}
