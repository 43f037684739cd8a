using System.Diagnostics;
namespace Intel.SmartPinLib.Utility {

    /// <summary>
    /// Writes a module's log lines through Trace, or through Debug alone when bDebugOnly is set.
    /// </summary>
    public class AsmDebug {
        private string _module;
        private string _category;
        private bool _debugOnly;

        public AsmDebug(string strModule, string strCategory, bool bDebugOnly) {
            _module = strModule;
            _category = strCategory;
            _debugOnly = bDebugOnly;
        }

        public void TraceErrorLine(string strMessage) {
            string line = _module + ": " + strMessage;
            if (_debugOnly) {
                Debug.WriteLine(line, _category);
            }
            else {
                Trace.WriteLine(line, _category);
            }
        }

        static public void WriteLine(string strMessage) {
            Debug.WriteLine(strMessage);
        }
    }
}
