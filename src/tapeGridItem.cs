/*
 * Holds one row of captured measurement data for a grid: timestamp, primary and secondary
 * readings, frequency, mode, tolerances and marks as display strings, plus the source ReceivedData
 * object.
 */
using System;

namespace SmartTweezers_BT_Util.Data
{
    public class tapeGridItem
    {
        public DateTime Timestamp { get; set; }

        public string Primary { get; set; }

        public string Secondary { get; set; }

        public string Freq { get; set; }

        public string Signal { get; set; }

        public string Mode { get; set; }

        public string Tolerance { get; set; }

        public string ToleranceSec { get; set; }

        public string Mark { get; set; }

        public string MarkSec { get; set; }

        public string MarkBase { get; set; }

        public ReceivedData Raw { get; set; }
    }
}
