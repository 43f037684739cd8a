/*
 * Bundles a file handle, starting VCN and LCN, and a cluster count.
 */
using System;
namespace Intel.SmartPinLib {
    public struct MoveFileData {
        public IntPtr hFile;
        public Int64 StartingVcn;
        public Int64 StartingLcn;
        public Int32 ClusterCount;
    }
}
