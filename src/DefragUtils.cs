using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using Intel.SmartPin;
using Intel.SmartPinLib.ProfileManager;
namespace Intel.SmartPinLib {
    /// <summary>
    /// Maps a file's clusters to the device's sector ranges, and pins, unpins and counts them
    /// through HWInterface. The file operations return a Windows error code, 0 for success.
    /// </summary>
    public class DefragUtils {
        private const int ERROR_NOT_READY = 21;
        // An entry of lbadata: LowerLBA, UpperLBA and Count, 8 bytes in all.
        private const int LBA_RANGE_SIZE = 8;
        // The device is sent 4 blocks of 64 entries a call.
        private const UInt16 BLOCKS_PER_CALL = 4;
        private const int RANGES_PER_CALL = 256;

        /// <summary>
        /// Fills in the sector and cluster sizes of the volume whose root is given.
        /// </summary>
        public static bool GetClusterSize(string strVolRoot, ref FileData currFile) {
            uint uiSectorsPerCluster;
            uint uiBytesPerSector;
            if (!NativeMethods.GetDiskFreeSpace(strVolRoot, out uiSectorsPerCluster, out uiBytesPerSector)) {
                Trace.WriteLine("GetClusterSize: GetDiskFreeSpace " + strVolRoot + " failed, error " + NativeMethods.GetLastError());
                return false;
            }
            currFile.uiSectorsPerCluster = uiSectorsPerCluster;
            currFile.uiBytesPerSector = uiBytesPerSector;
            currFile.uiBytesPerCluster = uiSectorsPerCluster * uiBytesPerSector;
            return true;
        }

        /// <summary>
        /// On failure hVolume is zero.
        /// </summary>
        public static bool OpenVolume(string strVolume, out IntPtr hVolume) {
            hVolume = NativeMethods.CreateFile(strVolume);
            if (hVolume == NativeMethods.INVALID_HANDLE_VALUE) {
                Trace.WriteLine("OpenVolume: CreateFile " + strVolume + " failed, error " + NativeMethods.GetLastError());
                hVolume = IntPtr.Zero;
                return false;
            }
            return true;
        }

        public static void SafeCloseHandle(ref IntPtr hHandle) {
            if (hHandle != IntPtr.Zero && hHandle != NativeMethods.INVALID_HANDLE_VALUE) {
                NativeMethods.CloseHandle(hHandle);
                hHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Returns the file's sector ranges in lbadata and, with bPinToCache, pins them.
        /// uiUnpinned is the number of sectors the device did not take.
        /// </summary>
        public static int PinFiles(FileData currFile, ref byte[] lbadata, ref uint uiUnpinned, bool bPinToCache) {
            Collection<READYDRIVE_LBA_RANGE> ranges;
            int error = GetFileRanges(currFile, out ranges);
            if (error != 0) {
                return error;
            }
            lbadata = RangesToBytes(ranges);
            uiUnpinned = 0;
            if (bPinToCache) {
                error = SendRanges(true, ranges, ref uiUnpinned);
            }
            return error;
        }

        /// <summary>
        /// With bUnpin, unpins the ranges held in lbadata or, when there are none, the file's own.
        /// </summary>
        public static int UnPinFiles(FileData currFile, ref byte[] lbadata, ref uint uiUnpinned, bool bUnpin) {
            Collection<READYDRIVE_LBA_RANGE> ranges;
            int error = 0;
            if (lbadata != null) {
                ranges = BytesToRanges(lbadata);
            }
            else {
                error = GetFileRanges(currFile, out ranges);
            }
            uiUnpinned = 0;
            if (error == 0 && bUnpin) {
                error = SendRanges(false, ranges, ref uiUnpinned);
            }
            return error;
        }

        /// <summary>
        /// Sets nTotalLBA to the file's sector count and uiTotalPinned to those of them in the
        /// device's pinned set. The device reports no cached, stopped or OS-pinned sectors.
        /// </summary>
        public static int GetFileStats(ref FileData currFile, ref uint uiTotalPinned, ref uint uiTotalCached, ref uint uiEvictionsStopped, ref uint uiOsPinned) {
            Collection<READYDRIVE_LBA_RANGE> ranges;
            int error = GetFileRanges(currFile, out ranges);
            if (error != 0) {
                return error;
            }
            Collection<READYDRIVE_LBA_RANGE> pinnedRanges = ProfileItem.GetAllPinnedLBAs();
            uint uiTotal = 0;
            uiTotalPinned = 0;
            foreach (READYDRIVE_LBA_RANGE range in ranges) {
                UInt64 start = GetStartLBA(range);
                UInt64 end = start + range.Count;
                uiTotal += range.Count;
                foreach (READYDRIVE_LBA_RANGE pinned in pinnedRanges) {
                    UInt64 pinnedStart = GetStartLBA(pinned);
                    UInt64 pinnedEnd = pinnedStart + pinned.Count;
                    if (pinnedStart < end && start < pinnedEnd) {
                        uiTotalPinned += (uint)(Math.Min(end, pinnedEnd) - Math.Max(start, pinnedStart));
                    }
                }
            }
            currFile.nTotalLBA = uiTotal;
            uiTotalCached = 0;
            uiEvictionsStopped = 0;
            uiOsPinned = 0;
            return 0;
        }

        public static byte[] RangesToBytes(Collection<READYDRIVE_LBA_RANGE> ranges) {
            byte[] lbadata = new byte[ranges.Count * LBA_RANGE_SIZE];
            for (int i = 0; i < ranges.Count; i++) {
                BitConverter.GetBytes(ranges[i].lba.LowerLBA).CopyTo(lbadata, i * LBA_RANGE_SIZE);
                BitConverter.GetBytes(ranges[i].lba.UpperLBA).CopyTo(lbadata, i * LBA_RANGE_SIZE + 4);
                BitConverter.GetBytes(ranges[i].Count).CopyTo(lbadata, i * LBA_RANGE_SIZE + 6);
            }
            return lbadata;
        }

        public static Collection<READYDRIVE_LBA_RANGE> BytesToRanges(byte[] lbadata) {
            Collection<READYDRIVE_LBA_RANGE> ranges = new Collection<READYDRIVE_LBA_RANGE>();
            for (int offset = 0; offset + LBA_RANGE_SIZE <= lbadata.Length; offset += LBA_RANGE_SIZE) {
                READYDRIVE_LBA_RANGE range = new READYDRIVE_LBA_RANGE();
                range.lba.LowerLBA = BitConverter.ToUInt32(lbadata, offset);
                range.lba.UpperLBA = BitConverter.ToUInt16(lbadata, offset + 4);
                range.Count = BitConverter.ToUInt16(lbadata, offset + 6);
                ranges.Add(range);
            }
            return ranges;
        }

        /// <summary>
        /// The file's cluster runs as sector ranges; a run too long for one range is split.
        /// </summary>
        private static int GetFileRanges(FileData currFile, out Collection<READYDRIVE_LBA_RANGE> ranges) {
            ranges = new Collection<READYDRIVE_LBA_RANGE>();
            IntPtr hFile = NativeMethods.CreateFile(currFile.strFilename);
            if (hFile == NativeMethods.INVALID_HANDLE_VALUE) {
                return NativeMethods.GetLastError();
            }
            try {
                Extent[] extents;
                if (!NativeMethods.GetRetrievalPointers(hFile, out extents)) {
                    return NativeMethods.GetLastError();
                }
                Int64 i64Vcn = 0;
                foreach (Extent extent in extents) {
                    UInt64 sector = (UInt64)extent.i64Lcn * currFile.uiSectorsPerCluster;
                    UInt64 sectors = (UInt64)(extent.i64NextVcn - i64Vcn) * currFile.uiSectorsPerCluster;
                    i64Vcn = extent.i64NextVcn;
                    while (sectors > 0) {
                        READYDRIVE_LBA_RANGE range = new READYDRIVE_LBA_RANGE();
                        range.lba.LowerLBA = (UInt32)sector;
                        range.lba.UpperLBA = (UInt16)(sector >> 32);
                        range.Count = (UInt16)Math.Min(sectors, UInt16.MaxValue);
                        ranges.Add(range);
                        sector += range.Count;
                        sectors -= range.Count;
                    }
                }
                return 0;
            }
            finally {
                SafeCloseHandle(ref hFile);
            }
        }

        /// <summary>
        /// Sends the ranges to the device in calls of 256 entries.
        /// </summary>
        private static int SendRanges(bool bPin, Collection<READYDRIVE_LBA_RANGE> ranges, ref uint uiUnpinned) {
            for (int ndx = 0; ndx < ranges.Count; ndx += RANGES_PER_CALL) {
                READYDRIVE_LBA_RANGE[] subList = new READYDRIVE_LBA_RANGE[RANGES_PER_CALL];
                int count = Math.Min(RANGES_PER_CALL, ranges.Count - ndx);
                for (int i = 0; i < count; i++) {
                    subList[i] = ranges[ndx + i];
                }
                uint lbasPending = 0;
                UInt16 nNumRanges = 0;
                UInt16 nUnProcessedRanges = 0;
                UInt16 nProcessedRanges = 0;
                int result;
                if (bPin) {
                    result = HWInterface.PinLBAs(true, true, BLOCKS_PER_CALL, subList, ref lbasPending, ref nNumRanges, ref nUnProcessedRanges, ref nProcessedRanges);
                }
                else {
                    result = HWInterface.UnPinLBAs(false, true, BLOCKS_PER_CALL, subList, ref lbasPending, ref nNumRanges, ref nUnProcessedRanges, ref nProcessedRanges);
                }
                if (result == 0) {
                    Trace.WriteLine("SendRanges: the device did not answer.");
                    return ERROR_NOT_READY;
                }
                // The device works through a call in order, so the entries it left are the last ones.
                for (int i = count - nUnProcessedRanges; i < count; i++) {
                    uiUnpinned += subList[i].Count;
                }
            }
            return 0;
        }

        private static UInt64 GetStartLBA(READYDRIVE_LBA_RANGE range) {
            return ((UInt64)range.lba.UpperLBA << 32) + range.lba.LowerLBA;
        }
    }
}
