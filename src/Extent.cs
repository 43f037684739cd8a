/*
 * Pairs a next-VCN value with an LCN, both 64-bit integers.
 */
using System;
namespace Intel.SmartPinLib {
    public struct Extent {
        public Int64 i64NextVcn;
        public Int64 i64Lcn;
    }
}
