/*
 * Same next-VCN and LCN pair as Extent, held in 32-bit ints.
 */
namespace Intel.SmartPinLib {
    public struct SmallExtent {
        public int i32NextVcn;
        public int i32Lcn;
    }
}
