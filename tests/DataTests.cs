/*
 * Checks how Data formats as text, and that strings and Data survive AccessoriConverter's
 * conversions to handles and back. Null strings map to IntPtr.Zero in both directions.
 */
using System;
using Xunit;

// The registered server and the binding's tables are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvera.IFace.Accessori.Tests
{
    public class DataTests
    {
        [Fact]
        public void ToStringPutsOneElementALine()
        {
            // Elements are joined by Environment.NewLine with no trailing newline; an empty Data
            // gives "".
            Assert.Equal("1" + Environment.NewLine + "-2" + Environment.NewLine + "3", new Data { 1, -2, 3 }.ToString());
            Assert.Equal("", new Data().ToString());
        }

        [Fact]
        public void StringsAndDataRoundTripThroughTheNativeCalls()
        {
            // Non-ASCII text makes a lossy encoding fail the comparison.
            string text = "Grüße, 世界";
            Assert.Equal(text, AccessoriConverter.Convert_accessori__string_h_TO_string(AccessoriConverter.Convert_string_TO_accessori__string_h(text)));
            Assert.Equal(IntPtr.Zero, AccessoriConverter.Convert_string_TO_accessori__string_h(null));
            Assert.Null(AccessoriConverter.Convert_accessori__string_h_TO_string(IntPtr.Zero));

            // Zero, a negative value and int.MaxValue exercise the signed range.
            Data data = new Data { 0, -1, int.MaxValue };
            Assert.Equal(data, AccessoriConverter.Convert_accessori_data_h_TO_Data(AccessoriConverter.Convert_Data_TO_accessori_data_h(data)));
        }
    }
}
