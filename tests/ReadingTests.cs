/*
 * Checks how a received reading line is split into its fields and how each field yields a mode,
 * value, multiplier and unit. Parse reaches the non-public ParseReceived by reflection on a
 * CommunicationManager built with null. RecordingTests reuses Parse to build its rows.
 */
using SmartTweezers_BT_Util.Data;
using SmartTweezers_BT_Util.Manager;
using System.Reflection;
using Xunit;

namespace SmartTweezers_BT_Util.Tests
{
    public class ReadingTests
    {
        /// <summary>
        /// A reading line as the receive handlers hand it to CommunicationManager.ParseReceived.
        /// </summary>
        internal static ReceivedData Parse(string line)
        {
            // The lookup is by name, so renaming ParseReceived makes GetMethod return null and
            // Invoke fail.
            MethodInfo parse = typeof(CommunicationManager).GetMethod("ParseReceived", BindingFlags.NonPublic | BindingFlags.Instance);
            return (ReceivedData)parse.Invoke(new CommunicationManager(null), new object[] { line });
        }

        [Fact]
        public void ReadingLineFieldsParse()
        {
            // Fields in order are primary, secondary, frequency, signal, mode, tolerance and null
            // mode, and the empty tail fields become empty strings.
            ReceivedData data = Parse("C4.7uF,D0.012,1.0kHz,0.6,S,,N,,;");

            // The "u" in the line comes out as the "μ" multiplier.
            Assert.Equal(("C", "4.7", "μ", "F"), (data.primary.mode, data.primary.measured_value, data.primary.multiplier, data.primary.unit));
            Assert.Equal(("D", "0.012", "", ""), (data.secondary.mode, data.secondary.measured_value, data.secondary.multiplier, data.secondary.unit));
            Assert.Equal(("", "1.0", "k", "Hz"), (data.freq.mode, data.freq.measured_value, data.freq.multiplier, data.freq.unit));
            Assert.Equal(("", "0.6", ""), (data.signal.mode, data.signal.measured_value, data.signal.unit));
            // The mode field lands in text_parameter, not in mode.
            Assert.Equal(("S", "", ""), (data.mode.text_parameter, data.mode.mode, data.mode.measured_value));
            Assert.Equal(("", "", ""), (data.tolerance.mode, data.tolerance.measured_value, data.tolerance.text_parameter));
            Assert.Equal("N", data.nullmode.text_parameter);
        }

        /// <summary>
        /// The unit follows the mode letter: L gives H, while R, Z and E give Ω, so the trailing X
        /// in "R3.3kX" does not become the unit.
        /// </summary>
        [Theory]
        [InlineData("L12.5u", "L", "μ", "H")]
        [InlineData("R3.3kX", "R", "k", "Ω")]
        [InlineData("Z50m", "Z", "m", "Ω")]
        [InlineData("E1.2M", "E", "M", "Ω")]
        public void ModeSetsTheUnit(string field, string mode, string multiplier, string unit)
        {
            var item = new ReceivedDataItem(field);
            Assert.Equal((mode, multiplier, unit), (item.mode, item.multiplier, item.unit));
        }

        /// <summary>
        /// A leading minus stays on the value and is never read as a mode letter.
        /// </summary>
        [Theory]
        [InlineData("D-0.012", "D", "-0.012")]
        [InlineData("-2.5", "", "-2.5")]
        public void SignedValueKeepsItsSign(string field, string mode, string value)
        {
            var item = new ReceivedDataItem(field);
            Assert.Equal((mode, value, "", ""), (item.mode, item.measured_value, item.multiplier, item.unit));
        }
    }
}
