/*
 * Holds a file name, an opened volume handle, and the volume's sector and cluster sizes plus an
 * LBA total.
 */
using System;
namespace Intel.SmartPinLib {
    public struct FileData {
        public string strFilename;
        public IntPtr hVolume;
        public uint nTotalLBA;
        public uint uiBytesPerCluster;
        public uint uiBytesPerSector;
        public uint uiSectorsPerCluster;
    }
}
