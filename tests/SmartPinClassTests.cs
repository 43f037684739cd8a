/*
 * Tests the SmartPinClass pinning API against the simulated host that TestMachine sets up. Files
 * are created on demand and pinned into the cache, then inspected through the returned byte array
 * of sector ranges, the unpinned count, GetFileData and GetFileStats. Each test starts from a
 * fresh state because the constructor resets the device to a 16 MB cache and unpins everything, so
 * pins from one test never carry into the next. The helpers wrap the ref-heavy signatures so a
 * test can read a single result.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Intel.SmartPin;
using Xunit;

namespace Intel.SmartPinLib.Tests {
    public class SmartPinClassTests {
        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test.
        /// </summary>
        public SmartPinClassTests() {
            TestMachine.Reset();
        }

        /// <summary>
        /// Passes true as the last argument, which actually pins. With false the call only reads
        /// the file's ranges, as the error-reporting test below shows.
        /// </summary>
        static int Pin(string path, ref byte[] lbadata, ref uint unpinned) {
            return SmartPinClass.PinFileToCache(path, ref lbadata, ref unpinned, true);
        }

        static byte[] Pin(string path) {
            byte[] lbadata = null;
            uint unpinned = 0;
            Pin(path, ref lbadata, ref unpinned);
            return lbadata;
        }

        /// <summary>
        /// Only the pinned count is returned; the cached, stopped and OS-pinned counts are
        /// discarded.
        /// </summary>
        static uint PinnedSectors(ref FileData data) {
            uint pinned = 0, cached = 0, stopped = 0, osPinned = 0;
            new SmartPinClass().GetFileStats(ref data, ref pinned, ref cached, ref stopped, ref osPinned);
            return pinned;
        }

        static int OpenHandles() {
            // Reads the private static _handles dictionary of NativeMethods by reflection, so a
            // test can compare how many handles are open before and after a call.
            FieldInfo handles = typeof(NativeMethods).GetField("_handles", BindingFlags.NonPublic | BindingFlags.Static);
            return ((IDictionary)handles.GetValue(null)).Count;
        }

        [Fact]
        public void GetCacheSize_ScalesTheDriversMegabytesToBytes() {
            // TestMachine.Reset sets the driver value to 16 megabytes, which gives 16 × 1024 ×
            // 1024 = 16777216 bytes.
            Assert.Equal(16UL * 1024 * 1024, SmartPinClass.GetCacheSize());
        }

        [Fact]
        public void PinFileToCache_ReturnsTheFilesRangeAndPinsIt() {
            string path = TestMachine.MakeFile(10000);
            byte[] lbadata = null;
            // Starts at 5 so the assertion below proves the call overwrites it rather than leaving
            // it as it was.
            uint unpinned = 5;

            Assert.Equal(0, Pin(path, ref lbadata, ref unpinned));

            // There is one 8-byte entry per range, with the range's sector count as a UInt16 at
            // offset 6. 10000 bytes fill three 4096-byte clusters, or 12288 bytes, which is 24
            // sectors of 512 bytes.
            Assert.Equal(8, lbadata.Length);
            Assert.Equal(24, BitConverter.ToUInt16(lbadata, 6));
            Assert.Equal(0u, unpinned);
            Assert.True(SmartPinClass.IsFilePinned(path));
        }

        [Fact]
        public void PinFileToCache_ReportsWindowsErrors_AndOnlyReadsWithoutPinToCache() {
            byte[] lbadata = null;
            uint unpinned = 0;
            // 2 is the Windows error code for a file that cannot be found.
            Assert.Equal(2, Pin(TestMachine.MissingFile(), ref lbadata, ref unpinned));
            Assert.NotEqual(0, Pin("relative.bin", ref lbadata, ref unpinned));

            string path = TestMachine.MakeFile(10000);
            Assert.Equal(0, SmartPinClass.PinFileToCache(path, ref lbadata, ref unpinned, false));
            Assert.Equal(8, lbadata.Length);
            // With false the ranges are still returned, but nothing is pinned.
            Assert.False(SmartPinClass.IsFilePinned(path));

            TestMachine.RemoveDevice();
            // Without the driver's cache size value, pinning fails even for a file that exists.
            Assert.NotEqual(0, Pin(path, ref lbadata, ref unpinned));
        }

        [Fact]
        public void PinFileToCache_SplitsLongRuns_AndCountsTheSectorsTheDeviceRefused() {
            // 40 MB is 81920 sectors: one range of 65535 and one of 16385. Only the first fits in
            // a 33 MB cache.
            TestMachine.Reset(33);
            string path = TestMachine.MakeFile(40L * 1024 * 1024);
            byte[] lbadata = null;
            uint unpinned = 0;

            Assert.Equal(0, Pin(path, ref lbadata, ref unpinned));

            // 40 MB is 41943040 bytes, or 81920 sectors. A 33 MB cache holds 67584 sectors, so
            // after the first range of 65535 the second range of 16385 no longer fits.
            Assert.Equal(16, lbadata.Length);
            Assert.Equal(65535, BitConverter.ToUInt16(lbadata, 6));
            Assert.Equal(16385, BitConverter.ToUInt16(lbadata, 14));
            Assert.Equal(16385u, unpinned);
            FileData data = SmartPinClass.GetFileData(path);
            Assert.Equal(65535u, PinnedSectors(ref data));
            Assert.Equal(81920u, data.nTotalLBA);
            // A file that still has unpinned sectors is not reported as pinned.
            Assert.False(SmartPinClass.IsFilePinned(path));
        }

        [Fact]
        public void RemoveFileFromCache_UnpinsTheGivenRangesOrElseTheFilesOwn() {
            string path = TestMachine.MakeFile(10000);
            byte[] lbadata = Pin(path);
            uint unpinned = 0;

            Assert.Equal(0, SmartPinClass.RemoveFileFromCache(path, ref lbadata, ref unpinned, true));
            Assert.False(SmartPinClass.IsFilePinned(path));

            Pin(path);
            byte[] none = null;
            // Passing null instead of ranges makes the call unpin the file's own ranges.
            Assert.Equal(0, SmartPinClass.RemoveFileFromCache(path, ref none, ref unpinned, true));
            Assert.False(SmartPinClass.IsFilePinned(path));
        }

        [Fact]
        public void PinStatus_ReadsTheVolumeAndThePinnedSectorsOfAFile() {
            string path = TestMachine.MakeFile(10000);
            Pin(path);

            // Matches the SystemDrive variable, which TestMachine sets to "/".
            Assert.Equal("/", SmartPinClass.GetBootDrive());
            FileData data = SmartPinClass.GetFileData(path);
            Assert.Equal(4096u, data.uiBytesPerCluster);
            Assert.NotEqual(IntPtr.Zero, data.hVolume);
            Assert.Equal(24u, PinnedSectors(ref data));
            Assert.Equal(24u, data.nTotalLBA);
            // IsFilePinned must close any handle it opens, so the count is the same after the
            // call.
            int open = OpenHandles();
            Assert.True(SmartPinClass.IsFilePinned(path));
            Assert.Equal(open, OpenHandles());

            uint none = 0;
            FileData missing = SmartPinClass.GetFileData(TestMachine.MissingFile());
            // A missing file gives the same error 2 here as it does from PinFileToCache.
            Assert.Equal(2, new SmartPinClass().GetFileStats(ref missing, ref none, ref none, ref none, ref none));
            FileData relative = SmartPinClass.GetFileData("relative.bin");
            Assert.NotEqual(0, new SmartPinClass().GetFileStats(ref relative, ref none, ref none, ref none, ref none));
        }

        [Fact]
        public void UnPinAll_EmptiesThePinnedSet() {
            string first = TestMachine.MakeFile(10000);
            string second = TestMachine.MakeFile(20000);
            Pin(first);
            Pin(second);

            // UnPinAll reports success with a nonzero value.
            Assert.NotEqual(0, SmartPinClass.UnPinAll());

            Assert.False(SmartPinClass.IsFilePinned(first));
            Assert.False(SmartPinClass.IsFilePinned(second));
        }

        [Fact]
        public void IsHardwareAvailableForPinning_FollowsTheDriversCacheSizeValue() {
            Assert.True(SmartPinClass.IsHardwareAvailableForPinning());

            TestMachine.RemoveDevice();

            Assert.False(SmartPinClass.IsHardwareAvailableForPinning());
            Assert.Equal(0UL, SmartPinClass.GetCacheSize());
        }

        [Fact]
        public void PathVariables_ExpandAndCollapse() {
            // The SmartPinDir variable expands to the folder that holds the SmartPinClass
            // assembly.
            string smartPinDir = Path.GetDirectoryName(typeof(SmartPinClass).Assembly.Location);

            // TestMachine's static constructor sets ProgramFiles to "/opt" and SystemRoot to
            // "/usr". Collapsing a path replaces a matching prefix with its variable.
            Assert.Equal("/opt/App/app.exe", SmartPinClass.ExpandPathVariables("%ProgramFiles%/App/app.exe"));
            Assert.Equal(smartPinDir + "/x.dll", SmartPinClass.ExpandPathVariables("%SmartPinDir%/x.dll"));
            Assert.Equal("%SystemRoot%/lib/x.so", SmartPinClass.CollapsePathVariables("/usr/lib/x.so"));
            Assert.Equal("%SmartPinDir%/x.dll", SmartPinClass.CollapsePathVariables(smartPinDir + "/x.dll"));
        }
    }
}
