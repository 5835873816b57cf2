/*
 * Holds one parsed device line. ReceivedData groups seven parsed fields and two reserved ones with
 * the raw text, a timestamp and the pass/fail alert values. Each ReceivedDataItem splits one field
 * into a mode letter, a numeric value, a multiplier letter and a unit, or keeps a single non-digit
 * character as a text parameter. parseInit fills an item, and the multiplier and unit setters
 * reapply the mode-based unit rule each time they are assigned.
 */
using System;
using System.Linq.Expressions;

namespace SmartTweezers_BT_Util.Data
{
    public class ReceivedDataItem
    {
        /// <summary>
        /// Every part starts empty, so an item for a blank field reports "" throughout, which
        /// CsvFileManager writes as empty cells.
        /// </summary>
        private string _mode = string.Empty;
        private string _measured_value = string.Empty;
        private string _multiplier = string.Empty;
        private string _unit = string.Empty;
        private string _text_parameter = string.Empty;
        public ReceivedDataItem()
        {
            
        }


        public ReceivedDataItem(string val)
        {
            parseInit(val);
        }

        public void parseInit(string val)
        {
            // Whitespace-only input leaves every part empty; null input makes Trim throw
            // NullReferenceException.
            if (val.Trim().Length == 0) return;

            // A lone non-digit such as "A" goes to text_parameter, which CsvFileManager reads for
            // the mode and null-mode columns.
            if (val.Length == 1 && !char.IsDigit(val[0]))
            {
                text_parameter = val;
                return;
            }
            // if this is purely number; a minus sign belongs to the value, as in "D-0.012"
            string val_num = "";
            // Gathers digits, dots and minus signs from anywhere in the field, so "R1.5k" yields
            // "1.5".
            for (int i = 0; i < val.Length; i++)
            {
                if (char.IsDigit(val[i]) || val[i] == '.' || val[i] == '-') val_num += val[i];
            }
            // Digits, dots and a sign only, such as "100.0" or "-2.5", means the field is a bare
            // value with no mode or unit.
            if (val_num.Length > 0 && val_num.Length == val.Length)
            {
                measured_value = val_num;
                return;
            }
            // A field starting with a digit has no mode letter: "47.5kHz" gives value "47.5",
            // multiplier "k" and unit "Hz".
            if (char.IsDigit(val[0]))
            {
                measured_value = val_num;
                string remain = val.Substring(val_num.Length).Trim();
                if (remain.Length == 0) return;
                if (isMultiplier(remain[0]))
                {
                    
                    multiplier = remain[0].ToString();
                    unit = remain.Substring(1);
                    
                }
                else
                {
                    unit = remain;
                }
                return;
            }
            // if this contains measured value, then parse it.
            measured_value = val_num;
            // if first character is char rather than number,
            // read it as mode.
            mode = val.Substring(0, 1).ToUpper();
            string remain2 = val.Substring(1 + val_num.Length).Trim();
            if (remain2.Length > 0)
            {
                if (isMultiplier(remain2[0]))
                {
                    // Each setter reruns convert_suffix, so for modes L, R, Z and E the unit
                    // assigned next is replaced; "R1.5k" ends with unit "Ω".
                    multiplier = remain2[0].ToString();
                    unit = remain2.Substring(1);
                }
                else
                {
                    unit = remain2;
                }
            }
            // With no multiplier or unit letters, as in "R470", the mode still sets the unit.
            else convert_suffix();
        }
        /// <summary>
        /// Case matters: 'm' and 'M' are separate multipliers, and any other first letter, such as
        /// 'G', is read as the start of the unit.
        /// </summary>
        private bool isMultiplier(char val)
        {
            if (val == 'n' || val == 'p' || val == 'u' || val == 'm' || 
                val == 'k' || val == 'M') return true;
            return false;
        }
        public string mode
        {
            get { return _mode; }
            set { _mode = value; }
        }

        public string measured_value
        {
            get { return _measured_value; }
            set { _measured_value = value;}
        }

        public string multiplier
        {
            get { return _multiplier; }
            set 
            { 
                _multiplier = value;
                convert_suffix();
            }
        }

        public string unit
        {
            get { return _unit; }
            set 
            { 
                _unit = value;
                convert_suffix();
            }
        }

        public string text_parameter
        {
            get { return _text_parameter; }
            set { _text_parameter = value; }
        }

        /// <summary>
        /// Runs after every multiplier or unit assignment, or for a field with neither, and relies
        /// on the mode already being set, which parseInit does first. Mode L forces unit "H" and
        /// modes R, Z and E force "Ω", whatever unit the field carried. With an empty mode the unit stays as received.
        /// </summary>
        private void convert_suffix()
        {
            if (_mode == "L")
            {
                _unit = "H";
            }
            else if (_mode == "R" || _mode == "Z" || _mode == "E")
            {
                _unit = "Ω";
            }
            // The stored multiplier uses μ; CsvFileManager maps it back to u when writing.
            if (_multiplier == "u")
            {
                _multiplier = "μ";
            }
        }
        
        /// <summary>
        /// Joins mode, value, multiplier and unit, e.g. "C 10.2nF"; an item without a mode starts
        /// with a space.
        /// </summary>
        public override string ToString()
        {
            
            return _mode + " " + _measured_value + _multiplier + _unit;
        }
    }

    /// <summary>
    /// Every item starts as an empty ReceivedDataItem, so the parser can call parseInit on each
    /// without null checks.
    /// </summary>
    public class ReceivedData
    {
        private ReceivedDataItem _primary = new ReceivedDataItem();
        private ReceivedDataItem _secondary = new ReceivedDataItem();
        private ReceivedDataItem _freq = new ReceivedDataItem();
        private ReceivedDataItem _signal = new ReceivedDataItem();
        private ReceivedDataItem _mode = new ReceivedDataItem();
        private ReceivedDataItem _tolerance = new ReceivedDataItem();
        private ReceivedDataItem _nullmode = new ReceivedDataItem();

        private ReceivedDataItem _reserved1 = new ReceivedDataItem();
        private ReceivedDataItem _reserved2 = new ReceivedDataItem();

        public ReceivedDataItem primary
        {
            get { return _primary; }
            set { _primary = value; }
        }

        public ReceivedDataItem secondary
        {
            get { return _secondary; }
            set { _secondary = value; }
        }

        public ReceivedDataItem freq
        {
            get { return _freq; }
            set { _freq = value; }
        }

        public ReceivedDataItem signal
        {
            get { return _signal; }
            set { _signal = value; }
        }

        public ReceivedDataItem mode
        {
            get { return _mode; }
            set { _mode = value; }
        }
        public ReceivedDataItem tolerance
        {
            get { return _tolerance; }
            set { _tolerance = value; }
        }
        public ReceivedDataItem nullmode
        {
            get { return _nullmode; }
            set { _nullmode = value; }
        }

        public ReceivedDataItem reserved1
        {
            get { return _reserved1; }
            set { _reserved1 = value; }
        }
        public ReceivedDataItem reserved2
        {
            get { return _reserved2; }
            set { _reserved2 = value; }
        }

        /// <summary>
        /// Holds the framed line, including its ending ';'.
        /// </summary>
        public string Raw { get; set; }

        public DateTime Timestamp { get; set; }

        /// <summary>
        /// When null, CsvFileManager leaves the four primary grading cells empty; MarkSec does the
        /// same for the five secondary cells.
        /// </summary>
        public bool? Mark { get; set; }
        
        public bool? MarkSec { get; set; }

        public string AlertRaw { get; set; }
        public string AlertType { get; set; }

        public string AlertValue { get; set; }

        public string AlertMultiplier { get; set; }

        public string AlertTolerance { get; set; }

        public string AlertRaw_Sec { get; set; }

        public string AlertType_Sec { get; set; }

        public string AlertValue_Sec { get; set; }

        public string AlertMultiplier_Sec { get; set; }

        public string AlertTolerance_Sec { get; set; }
        /// <summary>
        /// Written to the Secondary Difference % column by CsvFileManager, ahead of the secondary
        /// pass/fail cell.
        /// </summary>
        public string AlertTolerance_Sec_Calc { get; set; }

    }
}
