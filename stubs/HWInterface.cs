// STAND-IN: the cache device's driver (HWInterface). The device is not on this machine, so this
// class keeps the device's pinned set in memory for the process. The device counts as present
// while the driver's parameters key holds the DWORD BcCacheSize, its capacity in MB; without it
// every call returns 0 (failure) and the size reads 0.
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Intel.SmartPinLib.Reg;
namespace Intel.SmartPin {

    public static class HWInterface {
        private const UInt64 SECTORS_PER_MB = 2048;
        private const int ENTRIES_PER_BLOCK = 64;

        private static readonly object _thisLock = new object();
        // The pinned entries, kept in address order.
        private static List<READYDRIVE_LBA_RANGE> _pinned = new List<READYDRIVE_LBA_RANGE>();

        /// <summary>
        /// Size is the capacity in MB; the result is always 0.
        /// </summary>
        public static int GetCPMCacheSize(ref UInt64 size) {
            size = (UInt64)GetCapacity();
            return 0;
        }

        /// <summary>
        /// Adds the used entries among the first nNumElements blocks to the pinned set, in order,
        /// until one no longer fits in the capacity; that one and the rest are left unprocessed.
        /// </summary>
        public static int PinLBAs(bool bOption1, bool bOption2, UInt16 nNumElements, READYDRIVE_LBA_RANGE[] ranges,
            ref uint lbasPending, ref UInt16 nNumRanges, ref UInt16 nUnProcessedRanges, ref UInt16 nProcessedRanges) {
            lock (_thisLock) {
                int capacity = GetCapacity();
                if (capacity == 0) {
                    return 0;
                }
                UInt64 free = (UInt64)capacity * SECTORS_PER_MB;
                foreach (READYDRIVE_LBA_RANGE range in _pinned) {
                    free -= Math.Min(free, range.Count);
                }
                lbasPending = 0;
                nNumRanges = nUnProcessedRanges = nProcessedRanges = 0;
                int count = Math.Min(nNumElements * ENTRIES_PER_BLOCK, ranges.Length);
                for (int i = 0; i < count; i++) {
                    if (ranges[i].Count == 0) {
                        continue;
                    }
                    nNumRanges++;
                    if (_pinned.Contains(ranges[i])) {
                        nProcessedRanges++;
                    }
                    else if (nUnProcessedRanges == 0 && ranges[i].Count <= free) {
                        _pinned.Add(ranges[i]);
                        _pinned.Sort(CompareRanges);
                        free -= ranges[i].Count;
                        nProcessedRanges++;
                    }
                    else {
                        nUnProcessedRanges++;
                    }
                }
                return 1;
            }
        }

        /// <summary>
        /// bAll empties the pinned set; otherwise the used entries listed are taken out of it.
        /// </summary>
        public static int UnPinLBAs(bool bAll, bool bOption, UInt16 nNumElements, READYDRIVE_LBA_RANGE[] ranges,
            ref uint lbasPending, ref UInt16 nNumRanges, ref UInt16 nUnProcessedRanges, ref UInt16 nProcessedRanges) {
            lock (_thisLock) {
                if (GetCapacity() == 0) {
                    return 0;
                }
                lbasPending = 0;
                nNumRanges = nUnProcessedRanges = nProcessedRanges = 0;
                if (bAll) {
                    nProcessedRanges = (UInt16)_pinned.Count;
                    _pinned.Clear();
                    return 1;
                }
                int count = Math.Min(nNumElements * ENTRIES_PER_BLOCK, ranges.Length);
                for (int i = 0; i < count; i++) {
                    if (ranges[i].Count != 0) {
                        _pinned.Remove(ranges[i]);
                        nNumRanges++;
                        nProcessedRanges++;
                    }
                }
                return 1;
            }
        }

        /// <summary>
        /// Fills the buffer with pinned entries in address order, from the first one or from those
        /// at or after (startUpper << 32) + startLBA, and clears the rest of it. nActual is the
        /// number written and nPending the number left after them.
        /// </summary>
        public static int QueryPinned(bool bFromFirst, uint startLBA, UInt16 startUpper, UInt16 nOption,
            READYDRIVE_LBA_RANGE[] buffer, ref UInt16 nActual, ref UInt16 nPending) {
            lock (_thisLock) {
                if (GetCapacity() == 0) {
                    return 0;
                }
                UInt64 start = bFromFirst ? 0 : ((UInt64)startUpper << 32) + startLBA;
                List<READYDRIVE_LBA_RANGE> found = _pinned.FindAll(delegate(READYDRIVE_LBA_RANGE range) {
                    return GetStart(range) >= start;
                });
                int actual = Math.Min(found.Count, buffer.Length);
                Array.Clear(buffer, 0, buffer.Length);
                found.CopyTo(0, buffer, 0, actual);
                nActual = (UInt16)actual;
                nPending = (UInt16)(found.Count - actual);
                return 1;
            }
        }

        // The capacity in MB, or 0 when the device is absent.
        private static int GetCapacity() {
            int capacity = 0;
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(SmartPinRegistry.BCPARAMS_KEY)) {
                if (rk != null) {
                    SmartPinRegistry.GetIntValue(rk, SmartPinRegistry.BCCACHESIZE_REGKEY, ref capacity);
                }
            }
            return capacity;
        }

        private static UInt64 GetStart(READYDRIVE_LBA_RANGE range) {
            return ((UInt64)range.lba.UpperLBA << 32) + range.lba.LowerLBA;
        }

        private static int CompareRanges(READYDRIVE_LBA_RANGE x, READYDRIVE_LBA_RANGE y) {
            int result = GetStart(x).CompareTo(GetStart(y));
            return (result != 0) ? result : x.Count.CompareTo(y.Count);
        }
    }
}
