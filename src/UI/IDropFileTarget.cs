/*
 * Contract for a target that takes dropped files as an untyped System.Array.
 */
using System;
namespace Intel.SmartPinLib.UI {

    public interface IDropFileTarget {
        void AddFiles(System.Array a);
    }
}
