/*
 * Checks the value converters and flags behind device properties. IntRange must accept both
 * bounds, and DoubleRange only its lower one; both reject text that is not a number with
 * FormatException. The trait flags must follow from PropertyType alone. The P-Sensor serial
 * converter must normalise or refuse its input, and Localizer must look texts up from embedded
 * resources.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;
using Zalmerix.GarneRel;
using Zalmerix.GarneRel.Monitors;

namespace Zalmerix.Tests
{
    public class PropertyRuleTests
    {
        [Fact]
        public void IntRangeTakesBothBounds()
        {
            // 1 and 3600 pass, while 0 and 3601 throw ArgumentOutOfRangeException.
            var period = DefaultConverters.IntRange(1, 3600);
            Assert.Equal(1, period("1"));
            Assert.Equal(3600, period("3600"));
            Assert.Throws<ArgumentOutOfRangeException>(() => period("0"));
            Assert.Throws<ArgumentOutOfRangeException>(() => period("3601"));
            Assert.Throws<FormatException>(() => period("ten"));
        }

        [Fact]
        public void DoubleRangeLeavesOutItsTop()
        {
            // 0.01 passes but 999.99 throws, so the lower bound is inclusive and the upper one
            // exclusive.
            var kValue = DefaultConverters.DoubleRange(0.01, 999.99);
            Assert.Equal(0.01, kValue("0.01"));
            Assert.Equal(999.98, kValue("999.98"));
            Assert.Throws<ArgumentOutOfRangeException>(() => kValue("999.99"));
            Assert.Throws<ArgumentOutOfRangeException>(() => kValue("0"));
            Assert.Throws<FormatException>(() => kValue("ten"));
        }

        /// <summary>
        /// DontShowInList is set only for Unknown and DeviceSerial, Hidden only for the two Hidden
        /// types, and ReadOnly for CurrentValue, GenericReadOnly and HiddenReadOnly.
        /// </summary>
        [Theory]
        [InlineData(PropertyType.Unknown, true, false, false)]
        [InlineData(PropertyType.DeviceSerial, true, false, false)]
        [InlineData(PropertyType.DeviceTime, false, false, false)]
        [InlineData(PropertyType.CurrentValue, false, false, true)]
        [InlineData(PropertyType.GenericReadOnly, false, false, true)]
        [InlineData(PropertyType.GenericReadWrite, false, false, false)]
        [InlineData(PropertyType.HiddenReadOnly, false, true, true)]
        [InlineData(PropertyType.HiddenReadWrite, false, true, false)]
        [InlineData(PropertyType.ProtectedReadWrite, false, false, false)]
        public void TraitFlagsFollowThePropertyType(PropertyType type, bool dontShowInList, bool hidden, bool readOnly)
        {
            var trait = new MonitorDevicePropretyTrait { PropertyType = type };
            Assert.Equal(dontShowInList, trait.DontShowInList);
            Assert.Equal(hidden, trait.Hidden);
            Assert.Equal(readOnly, trait.ReadOnly);
        }

        [Fact]
        public void PSensorSerialIsNormalisedOrRefused()
        {
            // The trait list is static; no device is opened to read it.
            var monitor = (PSNMMonitor)RuntimeHelpers.GetUninitializedObject(typeof(PSNMMonitor));
            // Single also fails the test unless exactly one trait is of type DeviceSerial.
            var serial = monitor.DevicePropertyTraits.Single(t => t.PropertyType == PropertyType.DeviceSerial);
            // "ab42" becomes "AB000042": the letters are upper-cased and the number is zero-padded
            // to six digits.
            Assert.Equal("AB000042", serial.Converter("ab42"));
            // "AB1234567" has seven digits and is refused instead of being cut.
            var e = Assert.Throws<SerialFormatException>(() => serial.Converter("AB1234567"));
            Assert.Equal("The serial number must have the form XX999999.", e.Message);
        }

        [Fact]
        public void LocalizerReadsTheEmbeddedResources()
        {
            // A known key gives its text, an unknown key comes back unchanged, and null gives
            // null.
            Assert.Equal("s", Localizer.Get("Seconds"));
            Assert.Equal("NoSuchKey", Localizer.Get("NoSuchKey"));
            Assert.Null(Localizer.Get(null));
            // The argument is itself looked up as a key, so "Seconds" enters the SerialFormat text
            // as "s".
            Assert.Equal("The serial number must have the form s.", Localizer.Get("SerialFormat", "Seconds"));
            // Each %1 is replaced by the looked-up text of the argument, both occurrences here.
            Assert.Equal("10 s or s", Localizer.Apply("10 %1 or %1", "Seconds"));
            // Without an argument, SerialFormatException fills in "*" as the form.
            Assert.Equal("The serial number must have the form *.", new SerialFormatException().Message);
        }
    }
}
