using System;
using System.Runtime.InteropServices;
namespace Intel.SmartPin {

    /// <summary>
    /// A 48-bit sector address: the low 32 bits and the high 16 bits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct READYDRIVE_LBA {
        public UInt32 LowerLBA;
        public UInt16 UpperLBA;
    }

    /// <summary>
    /// One 8-byte entry of a device pin request: a start sector and the number of sectors from it.
    /// A Count of 0 marks an unused entry. The device takes entries in 512-byte blocks of 64.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct READYDRIVE_LBA_RANGE {
        public READYDRIVE_LBA lba;
        public UInt16 Count;
    }
}
