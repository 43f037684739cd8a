using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Intel.SmartPin;
using Intel.SmartPinLib.Reg;
using Intel.SmartPinLib.Utility;
namespace Intel.SmartPinLib {
    /// <summary>
    /// Static helpers for pinning files to the cache, reading pin status and mapping paths to and
    /// from path variables.
    /// </summary>
    public class SmartPinClass {

        /// <summary>
        /// Read once when the type loads; a later change to the environment is not seen.
        /// </summary>
        public static string ProgFilesDir = Environment.GetEnvironmentVariable("ProgramFiles");
        public static string SystemDir = Environment.GetEnvironmentVariable("SystemRoot");
        public static string SmartPinProgDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        public static string ProgFilesVar = "%ProgramFiles%";
        public static string SystemVar = "%SystemRoot%";
        public static string SmartPinProgVar = "%SmartPinDir%";
        /// <summary>
        /// Shared across all callers and never initialised here, so it stays null until set
        /// elsewhere.
        /// </summary>
        public static Hashtable refcnthash;
        public SmartPinClass() {
        }

        /// <summary>
        /// Gets the cache size from the OS
        /// </summary>
        /// <returns></returns>
        public static ulong GetCacheSize() {
            ulong ulCacheSize = 0;
            // A zero result causes the value to be scaled from megabytes to bytes; any other
            // result is returned without scaling.
            int result = HWInterface.GetCPMCacheSize(ref ulCacheSize);
            if (result == 0) {
                Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SmartPinRegistry.BCPARAMS_KEY);
                int cacheSize = 0;
                // The registry value is read only to log a failure; cacheSize is never used and
                // does not affect the result.
                bool succeeded = SmartPinRegistry.GetIntValue(rk, SmartPinRegistry.BCCACHESIZE_REGKEY, ref cacheSize);
                if (!succeeded) {
                    Trace.WriteLine("Failed to retrieve value from registry");
                }
                rk?.Close();
                // Example: 1024 reported gives 1024 * 1024 * 1024 = 1073741824 bytes.
                return ulCacheSize * 1024 * 1024;
            } else {
                return ulCacheSize;
            }
        }

        /// <summary>
        /// Attempts to Pin or Un-Pin the specified file
        /// </summary>
        /// <param name="Filename"></param>
        /// <param name="lbadata"></param>
        /// <param name="uiUnpinned"></param>
        /// <param name="bPinToCache"></param>
        /// <returns></returns>
        public static int PinFileToCache(string Filename, ref byte[] lbadata, ref uint uiUnpinned, bool bPinToCache) {

            ProcessFileOp processFileOp = new ProcessFileOp(DefragUtils.PinFiles);
            return DoFileCacheOperation(processFileOp, Filename, ref lbadata, ref uiUnpinned, bPinToCache);
        }

        /// <summary>
        /// Attempts to Un-Pin files in the specified folder
        /// </summary>
        /// <param name="Filename"></param>
        /// <param name="lbadata"></param>
        /// <param name="uiUnpinned"></param>
        /// <param name="bUnpin"></param>
        /// <returns></returns>
        public static int RemoveFileFromCache(string Filename, ref byte[] lbadata, ref uint uiUnpinned, bool bUnpin) {

            ProcessFileOp processFileOp = new ProcessFileOp(DefragUtils.UnPinFiles);
            return DoFileCacheOperation(processFileOp, Filename, ref lbadata, ref uiUnpinned, bUnpin);
        }

        /// <summary>
        /// Attempts to open the volume that the file being pinned or unpinned is on, and if successful then pin or unpin the file
        /// </summary>
        /// <param name="fileOp"></param>
        /// <param name="strFilename"></param>
        /// <param name="lbadata"></param>
        /// <param name="uiUnpinned"></param>
        /// <param name="bFlag"></param>
        /// <returns></returns>
        private static int DoFileCacheOperation(ProcessFileOp fileOp, string strFilename, ref byte[] lbadata, ref uint uiUnpinned, bool bFlag) {
            IntPtr hVolume = IntPtr.Zero;
            int error = 0;
            FileData currFile = new FileData();
            currFile.strFilename = strFilename;
            // An empty or null name returns 0, the same value as a successful call, so callers
            // cannot tell the two apart.
            if (strFilename == null || strFilename.Length == 0) {
                Trace.WriteLine("DoFileCacheOperation: strFolder argument is invalid.");
                return error;
            }
            try {
                String strVolRoot = System.IO.Path.GetPathRoot(strFilename);

                // Cluster size must be filled in before the volume is opened, because the file
                // operation relies on the geometry in currFile.
                if (!DefragUtils.GetClusterSize(strVolRoot, ref currFile)) {
                    Trace.WriteLine("DoFileCacheOperation: GetClusterSize failed.");
                    throw new Exception();
                }

                // A device path such as \\.\C: takes no trailing backslash, so "C:\" is trimmed to
                // "C:" first.
                strVolRoot = strVolRoot.TrimEnd(new char[] { '\\' });
                String strVolVol = "\\\\.\\" + strVolRoot;

                if (!DefragUtils.OpenVolume(strVolVol, out hVolume)) {
                    Trace.WriteLine("DoFileCacheOperation: OpenVolume " + strVolVol + " failed");
                    throw new Exception();
                }

                currFile.hVolume = hVolume;

                // The volume handle is valid only for this call; the finally block closes it right
                // after.
                error = fileOp(currFile, ref lbadata, ref uiUnpinned, bFlag);

            } catch (Exception ex) {
                // The op did not finish, so the Windows error of the step that failed is returned.
                error = NativeMethods.GetLastError();
                Trace.WriteLine("DoFileCacheOperation: " + ex.ToString());
            }
            finally {
                // Runs on every path, including when OpenVolume failed and hVolume is still zero.
                DefragUtils.SafeCloseHandle(ref hVolume);
            }
            return error;
        }

        /// <summary>
        /// Attempts to open the volume that the file named by the 'strFilename' argument is on,
        /// and if successful then return a FileData object initialized with the handle to that
        /// volume, and other useful data.
        /// </summary>
        /// <param name="strFilename"></param>
        /// <returns></returns>
        public static FileData GetFileData(string strFilename) {
            IntPtr hVolume = IntPtr.Zero;
            FileData currFile = new FileData();
            currFile.strFilename = strFilename;

            if (strFilename == null || strFilename.Length == 0) {
                Trace.WriteLine("GetFileData: strFolder argument is invalid.");
                return currFile;
            }
            try {
                String strVolRoot = System.IO.Path.GetPathRoot(strFilename);
                if (!DefragUtils.GetClusterSize(strVolRoot, ref currFile)) {
                    Trace.WriteLine("ProcessFolder: GetClusterSize failed.");
                    throw new Exception();
                }

                strVolRoot = strVolRoot.TrimEnd(new char[] { '\\' });
                String strVolVol = "\\\\.\\" + strVolRoot;

                if (!DefragUtils.OpenVolume(strVolVol, out hVolume)) {
                    Trace.WriteLine("GetFileData: OpenVolume " + strVolVol + " failed");
                    throw new Exception();
                }

                currFile.hVolume = hVolume;
            } catch (Exception ex) {
                Trace.WriteLine(ex.Message);
            }
            return currFile;
        }

        /// <summary>
        /// Attempts to open the volume that the file named by the 'strFilename' argument is on,
        /// and if successful then returns the current pinned statistics for the file
        /// </summary>
        /// <param name="currFile"></param>
        /// <param name="uiTotalPinned">LBAs pinned to cache for the file</param>
        /// <param name="uiTotalCached">LBAs that are pinned but not fully buffered</param>
        /// <param name="uiEvictionsStopped">LBAs attempted to be pinned but failed</param>
        /// <param name="uiOsPinned">LBAs pinned by the OS</param>
        /// <returns></returns>

        public int GetFileStats(ref FileData currFile, ref uint uiTotalPinned, ref uint uiTotalCached, ref uint uiEvictionsStopped, ref uint uiOsPinned) {
            IntPtr hVolume = IntPtr.Zero;
            int error = 0;

            AsmDebug ad = new AsmDebug("DefragUtils", "DefragUtils", false);
            if (currFile.strFilename == null || currFile.strFilename.Length == 0) {
                ad.TraceErrorLine("GetFileStats: strFolder argument is invalid.");
                return error;
            }
            try {
                ad.TraceErrorLine("GetFileStats: strFolder = " + currFile.strFilename);
                string strVolRoot = System.IO.Path.GetPathRoot(currFile.strFilename);
                if (!DefragUtils.GetClusterSize(strVolRoot, ref currFile)) {
                    ad.TraceErrorLine("GetFileStats: GetClusterSize failed.");
                    throw new Exception();
                }

                strVolRoot = strVolRoot.TrimEnd(new char[] { '\\' });
                string strVolVol = "\\\\.\\" + strVolRoot;

                if (!DefragUtils.OpenVolume(strVolVol, out hVolume)) {
                    ad.TraceErrorLine("GetFileStats: OpenVolume " + strVolVol + " failed");
                    throw new Exception();
                }

                currFile.hVolume = hVolume;
                error = DefragUtils.GetFileStats(ref currFile, ref uiTotalPinned, ref uiTotalCached, ref uiEvictionsStopped, ref uiOsPinned);
            } catch (Exception ex) {
                error = NativeMethods.GetLastError();
                Debug.WriteLine("GetFileStats: " + ex.ToString());
            }
            finally {
                DefragUtils.SafeCloseHandle(ref hVolume);
            }
            return error;
        }

        /// <summary>
        /// Determines whether the specified file is currently pinned or partially pinned
        /// </summary>
        /// <param name="Filename"></param>
        /// <returns></returns>
        public static bool IsFilePinned(string Filename) {
            uint uiTotalPinned = 0;
            uint uiTotalCached = 0;
            uint uiEvictionsStopped = 0;
            uint uiOsPinned = 0;
            bool bPinned = false;
            // Only files on the boot drive are checked; any other drive reports not pinned. The
            // comparison is lower-case on both sides.
            if (Filename.ToLower().StartsWith(GetBootDrive())) {
                FileData currFile = GetFileData(Filename);
                DefragUtils.GetFileStats(ref currFile, ref uiTotalPinned, ref uiTotalCached, ref uiEvictionsStopped, ref uiOsPinned);
                DefragUtils.SafeCloseHandle(ref currFile.hVolume);

                // Counts as pinned only when every LBA is pinned; a partly pinned file returns
                // false.
                if (currFile.nTotalLBA == uiTotalPinned) {
                    bPinned = true;
                }
            }
            else {
                bPinned = false;
            }
            return bPinned;
        }

        /// <summary>
        /// Expands environment variables within an input string
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string ExpandPathVariables(string input) {

            string result = input;

            if (input.Contains(ProgFilesVar)) {
                result = result.Replace(ProgFilesVar, ProgFilesDir);
            }
            if (input.Contains(SystemVar)) {
                result = result.Replace(SystemVar, SystemDir);
            }
            if (input.Contains(SmartPinProgVar)) {
                result = result.Replace(SmartPinProgVar, SmartPinProgDir);
            }

            return result;
        }

        /// <summary>
        /// Collapses paths into environment variables
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string CollapsePathVariables(string input) {

            string result = input;

            if (input.Contains(ProgFilesDir)) {
                result = result.Replace(ProgFilesDir, ProgFilesVar);
            }
            if (input.Contains(SystemDir)) {
                result = result.Replace(SystemDir, SystemVar);
            }
            if (input.Contains(SmartPinProgDir)) {
                result = result.Replace(SmartPinProgDir, SmartPinProgVar);
            }

            return result;
        }
        /// <summary>
        /// returns the path of the drive that the OS is running from
        /// </summary>
        /// <returns></returns>
        public static string GetBootDrive() {
            // Throws if SystemDrive is unset. Returns a value such as "c:" with no trailing
            // backslash.
            return Environment.GetEnvironmentVariable("SystemDrive").ToLower();
        }
        /// <summary>
        /// Sends an IOCTL to the bcdriver to unpin all files and files that are in the cache
        /// </summary>
        /// <returns></returns>
        public static int UnPinAll() {

            // Only the flags and a single element are sent; the 64-slot array is passed empty.
            READYDRIVE_LBA_RANGE[] unPinRanges = new READYDRIVE_LBA_RANGE[64];
            UInt16 nNumElements = 1;
            UInt16 nNumRanges = 0;
            uint nBytes = 0;
            UInt16 nUnProcessedRanges = 0;
            UInt16 nProcessedRanges = 0;
            return HWInterface.UnPinLBAs(true, true, nNumElements, unPinRanges, ref nBytes, ref nNumRanges, ref nUnProcessedRanges, ref nProcessedRanges);
        }
        /// <summary>
        /// Sends an IOCTL to the bcdriver as if it was pinning files, however no ranges are sent, the call is simply
        /// used to determine if the hardware is available for pinning.
        /// </summary>
        /// <returns></returns>
        public static bool IsHardwareAvailableForPinning() {

            READYDRIVE_LBA_RANGE[] noRanges = new READYDRIVE_LBA_RANGE[64];
            UInt16 nNumElements = 1;
            UInt16 nNumRanges = 0;
            uint nBytes = 0;
            UInt16 nUnProcessedRanges = 0;
            UInt16 nProcessedRanges = 0;
            int result = HWInterface.PinLBAs(true, true, nNumElements, noRanges, ref nBytes, ref nNumRanges, ref nUnProcessedRanges, ref nProcessedRanges);

            // Hardware counts as available only when the call returns nonzero with no ranges
            // processed or left over, since no ranges were sent.
            if (result != 0 && nProcessedRanges == 0 && nUnProcessedRanges == 0) {
                return true;
            }
            else {
                return false;
            }
        }
    }
    /// <summary>
    /// Signature shared by the pin and unpin routines used through DoFileCacheOperation.
    /// </summary>
    public delegate int ProcessFileOp(FileData currFile, ref byte[] lbadata, ref uint uiUnpinned, bool bFlag);
}
