using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
namespace Intel.SmartPin.Properties {
    [DebuggerNonUserCode()]
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    internal class Resources {

        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;
        internal Resources() {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager {
            get {
                if (ReferenceEquals(resourceMan, null)) {
                    ResourceManager temp = new ResourceManager("Intel.SmartPin.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        internal static string STR_COPYOF {
            get {
                return ResourceManager.GetString("STR_COPYOF", resourceCulture);
            }
        }

        internal static string STR_DEFCUSTOMSETNAME {
            get {
                return ResourceManager.GetString("STR_DEFCUSTOMSETNAME", resourceCulture);
            }
        }

        internal static string STR_DEFPROFILENAME {
            get {
                return ResourceManager.GetString("STR_DEFPROFILENAME", resourceCulture);
            }
        }
    }
}
