// STAND-IN: the Windows volume and file calls that DefragUtils makes (GetDiskFreeSpace, CreateFile,
// FSCTL_GET_RETRIEVAL_POINTERS, CloseHandle, GetLastError). They answer from this machine's file
// system: every existing root has 512-byte sectors and 8 sectors a cluster, and an in-memory
// allocation map gives each file one contiguous run of clusters, moved to the next free cluster
// whenever the file's length or last-write time has changed since it was last asked for.
using System;
using System.Collections.Generic;
using System.IO;
namespace Intel.SmartPinLib {

    public static class NativeMethods {
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        private const uint BYTES_PER_SECTOR = 512;
        private const uint SECTORS_PER_CLUSTER = 8;
        private const string VOLUME_PREFIX = "\\\\.\\";
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_PATH_NOT_FOUND = 3;
        private const int ERROR_INVALID_HANDLE = 6;

        private class Allocation {
            public long Length;
            public DateTime LastWrite;
            public long Lcn;
            public long Clusters;
        }

        private static readonly object _thisLock = new object();
        // Open handles and the path each was opened on.
        private static Dictionary<IntPtr, string> _handles = new Dictionary<IntPtr, string>();
        private static int _lastHandle = 0;
        // The volume's allocation map, by full path.
        private static Dictionary<string, Allocation> _allocations = new Dictionary<string, Allocation>();
        private static long _nextFreeCluster = 0;
        [ThreadStatic]
        private static int _lastError;

        public static int GetLastError() {
            return _lastError;
        }

        public static bool GetDiskFreeSpace(string lpRootPathName, out uint lpSectorsPerCluster, out uint lpBytesPerSector) {
            lpSectorsPerCluster = 0;
            lpBytesPerSector = 0;
            if (!Directory.Exists(lpRootPathName)) {
                _lastError = ERROR_PATH_NOT_FOUND;
                return false;
            }
            lpSectorsPerCluster = SECTORS_PER_CLUSTER;
            lpBytesPerSector = BYTES_PER_SECTOR;
            return true;
        }

        /// <summary>
        /// Opens a volume (\\.\ followed by its root) or a file.
        /// </summary>
        public static IntPtr CreateFile(string lpFileName) {
            bool isVolume = lpFileName.StartsWith(VOLUME_PREFIX);
            string path = isVolume ? lpFileName.Substring(VOLUME_PREFIX.Length) : lpFileName;
            if (isVolume ? !Directory.Exists(path) : !File.Exists(path)) {
                _lastError = Directory.Exists(Path.GetDirectoryName(path)) ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND;
                return INVALID_HANDLE_VALUE;
            }
            lock (_thisLock) {
                IntPtr handle = new IntPtr(_lastHandle += 4);
                _handles.Add(handle, path);
                return handle;
            }
        }

        /// <summary>
        /// The file's cluster runs; an empty file has none.
        /// </summary>
        public static bool GetRetrievalPointers(IntPtr hFile, out Extent[] extents) {
            extents = null;
            lock (_thisLock) {
                string path;
                if (!_handles.TryGetValue(hFile, out path)) {
                    _lastError = ERROR_INVALID_HANDLE;
                    return false;
                }
                FileInfo fileInfo = new FileInfo(path);
                if (!fileInfo.Exists) {
                    _lastError = ERROR_FILE_NOT_FOUND;
                    return false;
                }
                Allocation allocation;
                if (!_allocations.TryGetValue(fileInfo.FullName, out allocation) || allocation.Length != fileInfo.Length ||
                    allocation.LastWrite != fileInfo.LastWriteTimeUtc) {
                    allocation = new Allocation();
                    allocation.Length = fileInfo.Length;
                    allocation.LastWrite = fileInfo.LastWriteTimeUtc;
                    allocation.Lcn = _nextFreeCluster;
                    allocation.Clusters = (fileInfo.Length + BYTES_PER_SECTOR * SECTORS_PER_CLUSTER - 1) / (BYTES_PER_SECTOR * SECTORS_PER_CLUSTER);
                    _nextFreeCluster += allocation.Clusters;
                    _allocations[fileInfo.FullName] = allocation;
                }
                extents = new Extent[(allocation.Clusters == 0) ? 0 : 1];
                if (allocation.Clusters != 0) {
                    extents[0].i64NextVcn = allocation.Clusters;
                    extents[0].i64Lcn = allocation.Lcn;
                }
                return true;
            }
        }

        public static bool CloseHandle(IntPtr hObject) {
            lock (_thisLock) {
                if (!_handles.Remove(hObject)) {
                    _lastError = ERROR_INVALID_HANDLE;
                    return false;
                }
                return true;
            }
        }
    }
}
