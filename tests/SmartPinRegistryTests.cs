/*
 * Tests SmartPinRegistry and ProfileInfoItem. Between them they write the dashboard values, keep
 * binary data and counters under the driver key, read typed values back with defaults, and format
 * sizes for display. Every test resets TestMachine to a 16 MB cache with nothing pinned. Every
 * test also switches to the invariant culture, so fractional sizes use a dot in the expected
 * strings. ProfileInfoItem's PinnedSize setter writes the same dashboard keys as
 * SetVisualizerKeys, so its test reads them back the same way through DashboardValue.
 */
using System;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;
using Intel.SmartPinLib.ProfileManager;
using Intel.SmartPinLib.Reg;
using Xunit;

namespace Intel.SmartPinLib.Tests {
    public class SmartPinRegistryTests {
        public SmartPinRegistryTests() {
            TestMachine.Reset();
            // Under a culture that writes a decimal comma, "0.5" would come out as "0,5" and the
            // size tests would fail.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }

        static object DashboardValue(string name) {
            // The key is disposed as soon as the one value has been read.
            using (RegistryKey rk = SmartPinRegistry.GetSmartPinKey(false)) {
                return rk.GetValue(name);
            }
        }

        [Fact]
        public void DashboardValues_AreWrittenUnderTheSmartPinKey() {
            // 25.7 percent full is stored as "25" and the free share as "74" (100 − 25.7 = 74.3),
            // so both are cut to whole numbers. 4 MB used of 16 MB leaves "12" free, in MB.
            SmartPinRegistry.SetVisualizerKeys(25.7, 4UL * 1024 * 1024, 16UL * 1024 * 1024);
            SmartPinRegistry.SetVisualizerStateKey(2);
            SmartPinRegistry.SetCurrentProfile("Games");
            SmartPinRegistry.SetApplicationPath("/opt/SmartPin");

            Assert.Equal("25", DashboardValue(SmartPinRegistry.SMARTPIN_PERCENTFULL_KEY));
            Assert.Equal("74", DashboardValue(SmartPinRegistry.SMARTPIN_PERCENTFREE_KEY));
            Assert.Equal("4", DashboardValue(SmartPinRegistry.SMARTPIN_SPACEUSED_KEY));
            Assert.Equal("12", DashboardValue(SmartPinRegistry.SMARTPIN_SPACEFREE_KEY));
            Assert.Equal("MB", DashboardValue(SmartPinRegistry.SMARTPIN_SPACEFREEUNITS_KEY));
            // The active state is stored as a number, unlike the string dashboard values above it.
            Assert.Equal(2, DashboardValue(SmartPinRegistry.SMARTPIN_ACTIVESTATE_KEY));
            Assert.Equal("Games", DashboardValue(SmartPinRegistry.SMARTPIN_CURRENTPROFILE_KEY));
            Assert.Equal("/opt/SmartPin", DashboardValue(SmartPinRegistry.SMARTPIN_APPLICATIONPATH_KEY));

            // A key that could not be opened is skipped.
            RegistryKey none = null;
            // A null key is skipped without throwing, so there is nothing to assert.
            SmartPinRegistry.SetStringValue(ref none, SmartPinRegistry.SMARTPIN_CURRENTPROFILE_KEY, "Work");
        }

        [Fact]
        public void AppendBinaryData_AndIncrementCount_AddToWhatTheDriverKeyHolds() {
            using (RegistryKey rk = SmartPinRegistry.GetSmartPinDriverKey()) {
                // Clears values left by an earlier run. The false argument stops DeleteValue from
                // throwing when a value is absent.
                rk.DeleteValue("TestData", false);
                rk.DeleteValue("TestCount", false);
            }

            Assert.True(SmartPinRegistry.AppendBinaryData("TestData", new byte[] { 1, 2, 3 }));
            Assert.True(SmartPinRegistry.AppendBinaryData("TestData", new byte[] { 4, 5 }));
            Assert.True(SmartPinRegistry.IncrementCount("TestCount", 2));
            Assert.True(SmartPinRegistry.IncrementCount("TestCount", 3));

            using (RegistryKey rk = SmartPinRegistry.GetSmartPinDriverKey()) {
                // Appends join the bytes in call order, and the counts add up, so 2 + 3 = 5.
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, rk.GetValue("TestData"));
                Assert.Equal(5, rk.GetValue("TestCount"));
                rk.DeleteValue("TestData");
                rk.DeleteValue("TestCount");
            }
        }

        [Fact]
        public void Getters_KeepTheDefaultWhenTheValueIsMissingOrOfAnotherType() {
            RegistryKey rk = SmartPinRegistry.GetSmartPinKey();
            Assert.True(SmartPinRegistry.SetBoolValue(rk, "TestFlag", true));
            Assert.True(SmartPinRegistry.SetIntValue(rk, "TestNumber", 0));
            bool flag = false;
            int number = 7;

            Assert.True(SmartPinRegistry.GetBoolValue(rk, "TestFlag", ref flag));
            Assert.True(flag);
            // A stored integer 0 reads back as false, and the call still reports success.
            Assert.True(SmartPinRegistry.GetBoolValue(rk, "TestNumber", ref flag));
            Assert.False(flag);
            // On failure the getter returns false and leaves the default 7 untouched. This holds
            // for a name that is missing, a value that is not an integer, and a null key.
            Assert.False(SmartPinRegistry.GetIntValue(rk, "TestMissing", ref number));
            Assert.False(SmartPinRegistry.GetIntValue(rk, SmartPinRegistry.SMARTPIN_PERCENTFULL_KEY, ref number));
            Assert.Equal(7, number);
            Assert.False(SmartPinRegistry.GetIntValue(null, "TestNumber", ref number));
            Assert.Equal(7, number);
        }

        [Theory]
        [InlineData(50UL, "50", "B")]
        [InlineData(512UL, "0.5", "KB")]
        [InlineData(51200UL, "50", "KB")]
        [InlineData(768000UL, "0.7", "MB")]
        [InlineData(5242880UL, "5", "MB")]
        [InlineData(157286400UL, "0.15", "GB")]
        [InlineData(2147483648UL, "2", "GB")]
        public void ConvertProfileSizeToStr_PicksTheUnitsBySize(ulong size, string text, string units) {
            string actualUnits;
            // A size below one unit is shown as a fraction of the next unit. For example, 512 B is
            // 0.5 KB and 157286400 B (150 MB) is 0.15 GB, while 50 B stays in bytes.
            Assert.Equal(text, SmartPinRegistry.ConvertProfileSizeToStr(size, out actualUnits));
            Assert.Equal(units, actualUnits);
        }

        [Theory]
        [InlineData(99UL, "99", "B")]
        [InlineData(512UL, "0.5", "KB")]
        [InlineData(51200UL, "50", "KB")]
        [InlineData(524288UL, "0.5", "MB")]
        [InlineData(5242880UL, "5", "MB")]
        [InlineData(1610612736UL, "1.5", "GB")]
        public void DisplaySize_PicksTheUnitsBySize(ulong size, string text, string units) {
            ProfileInfoItem info = new ProfileInfoItem("Sizes");
            info.ActualSize = size;

            // DisplaySize follows the same pattern: 524288 B is 0.5 MB and 1610612736 B is 1.5 GB,
            // while 99 B stays in bytes.
            Assert.Equal(text, info.DisplaySize);
            Assert.Equal(units, info.DisplaySizeUnits);
        }

        [Fact]
        public void ProfileName_MustBeAUsableFileName() {
            // Empty and null names are rejected, and so is a name containing a path separator.
            Assert.Throws<ArgumentException>(() => new ProfileInfoItem(""));
            Assert.Throws<ArgumentException>(() => new ProfileInfoItem((string)null));
            ProfileInfoItem info = new ProfileInfoItem("Games");
            Assert.Throws<ArgumentException>(() => info.Name = "Games/Old");
            // A rejected rename leaves the old name in place.
            Assert.Equal("Games", info.Name);
        }

        [Fact]
        public void PinnedSize_SetsPercentFullOfTheCache_AndTheVisualizerKeys() {
            ProfileInfoItem info = new ProfileInfoItem("Games");

            // 4 MB of the default 16 MB cache is 25 percent, which leaves 12 MB free. Setting
            // PinnedSize also writes these dashboard values.
            info.PinnedSize = 4UL * 1024 * 1024;
            Assert.Equal(25u, info.PercentFull);
            Assert.Equal("25", DashboardValue(SmartPinRegistry.SMARTPIN_PERCENTFULL_KEY));
            Assert.Equal("12", DashboardValue(SmartPinRegistry.SMARTPIN_SPACEFREE_KEY));

            // 32 MB is twice the cache size, yet the percentage is capped at 100 and free space at
            // 0.
            info.PinnedSize = 32UL * 1024 * 1024;
            Assert.Equal(100u, info.PercentFull);
            Assert.Equal("100", DashboardValue(SmartPinRegistry.SMARTPIN_PERCENTFULL_KEY));
            Assert.Equal("0", DashboardValue(SmartPinRegistry.SMARTPIN_SPACEFREE_KEY));

            // Without the driver value the cache size is 0, and the percentage stays 0.
            TestMachine.RemoveDevice();
            ProfileInfoItem withoutDevice = new ProfileInfoItem("Games");
            withoutDevice.PinnedSize = 4UL * 1024 * 1024;
            Assert.Equal(0u, withoutDevice.PercentFull);
        }

        [Fact]
        public void ProfileInfoItems_AreEqualByNameIgnoringCase() {
            // Equality compares names ignoring case, through both the operators and Equals.
            // Comparing an item with null gives false.
            Assert.True(new ProfileInfoItem("Games") == new ProfileInfoItem("GAMES"));
            Assert.True(new ProfileInfoItem("Games").Equals(new ProfileInfoItem("games")));
            Assert.True(new ProfileInfoItem("Games") != new ProfileInfoItem("Work"));
            Assert.False(new ProfileInfoItem("Games") == null);
        }
    }
}
