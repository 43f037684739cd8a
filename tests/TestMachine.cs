/*
 * Simulates the host for the tests: Windows path variables pointing at Unix-style folders, the
 * driver's cache size value in the registry, and sized files in a temporary folder. The assembly
 * attribute turns off parallel test runs, because every test shares this registry value, the
 * environment variables and the pinned set.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Intel.SmartPinLib.Reg;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Intel.SmartPinLib.Tests {
    /// <summary>
    /// What the host machine provides: Windows' path variables, the driver's BcCacheSize value,
    /// and files to pin.
    /// </summary>
    static class TestMachine {
        static readonly string Folder;

        /// <summary>
        /// Runs once before the class is first used. It wipes files left by earlier runs and sets
        /// the variables before any test expands a path.
        /// </summary>
        static TestMachine() {
            Environment.SetEnvironmentVariable("ProgramFiles", "/opt");
            Environment.SetEnvironmentVariable("SystemRoot", "/usr");
            Environment.SetEnvironmentVariable("SystemDrive", "/");
            Folder = Path.Combine(Path.GetTempPath(), "smartpin-tests");
            if (Directory.Exists(Folder)) {
                Directory.Delete(Folder, true);
            }
            Directory.CreateDirectory(Folder);
        }

        /// <summary>
        /// The device present with the given capacity, and nothing pinned.
        /// </summary>
        public static void Reset(int cacheSizeMB = 16) {
            SetCacheSize(cacheSizeMB);
            SmartPinClass.UnPinAll();
        }

        public static void SetCacheSize(int cacheSizeMB) {
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(SmartPinRegistry.BCPARAMS_KEY)) {
                rk.SetValue(SmartPinRegistry.BCCACHESIZE_REGKEY, cacheSizeMB);
            }
        }

        public static void RemoveDevice() {
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(SmartPinRegistry.BCPARAMS_KEY)) {
                // Deleting the value is how the device is made absent. The false argument avoids
                // an exception when the value is already gone.
                rk.DeleteValue(SmartPinRegistry.BCCACHESIZE_REGKEY, false);
            }
        }

        public static string MakeFile(long length) {
            // A GUID name keeps every created file distinct.
            string path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".bin");
            using (FileStream stream = File.Create(path)) {
                // Setting the length gives the file its size without writing any data.
                stream.SetLength(length);
            }
            return path;
        }

        public static string MissingFile() {
            return Path.Combine(Folder, "missing.bin");
        }

        public static void Wait(WaitHandle handle) {
            // Waits up to 10 seconds, so a hung thread raises a TimeoutException instead of
            // blocking the test.
            if (!handle.WaitOne(10000)) {
                throw new TimeoutException("The profile's thread did not report back.");
            }
        }
    }
}
