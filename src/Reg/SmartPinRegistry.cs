/*
 * Wraps HKLM access for two keys: a dashboard key that holds display strings, state and paths, and
 * a driver parameters key that receives appended binary data and running counts. The key getters
 * return a writable key by creating it, or a read-only key by opening it, and return null on
 * failure. The bool-returning Get/Set helpers catch errors and report them through their result.
 * The visualizer, profile, path and driver helpers open, write and close their own key.
 */
using System;
using Microsoft.Win32;
using Intel.SmartPin;
using Intel.SmartPinLib;
namespace Intel.SmartPinLib.Reg {

    /// <summary>
    /// Reads and writes dashboard values under HKLM; a key handed out by GetSmartPinKey or
    /// GetSmartPinDriverKey is the caller's to close.
    /// </summary>
    public class SmartPinRegistry {

        private static string PINTOCACHE = "Profile";
        private static string NUMPINNED = "NumPinned";
        /// <summary>
        /// Driver parameters path opened by GetSmartPinDriverKey; the BcCacheSize value name
        /// belongs under it.
        /// </summary>
        public static string BCPARAMS_KEY = "SYSTEM\\CurrentControlSet\\Services\\iaStor\\Parameters";
        public static string BCCACHESIZE_REGKEY = "BcCacheSize";
        public static string SMARTPIN_KEY = "Software\\Intel\\Turbo Memory\\Dashboard";
 
        public static string SMARTPIN_APPLICATIONPATH_KEY = "ApplicationPath";
        public static string SMARTPIN_CURRENTPROFILE_KEY = "CurrentProfile";
        public static string SMARTPIN_SPACEFREE_KEY = "SpaceFree";
        public static string SMARTPIN_SPACEUSED_KEY = "SpaceUsed";
        public static string SMARTPIN_PERCENTFULL_KEY = "PercentFull";
        public static string SMARTPIN_PERCENTFREE_KEY = "PercentFree";
        public static string SMARTPIN_SPACEFREEUNITS_KEY = "SpaceFreeUnits";
        public static string SMARTPIN_SPACEUSEDUNITS_KEY = "SpaceUsedUnits";
        public static string SMARTPIN_ACTIVESTATE_KEY = "ActiveState";
        public static string SMARTPIN_EULA_KEY = "AcceptedEula";
 
        /// <summary>
        /// Built from the two private names above. Static initializers run in textual order, so
        /// declaring this array before them would fill it with nulls.
        /// </summary>
        public static string[] Pinned = new String[] { NUMPINNED, PINTOCACHE };
        public SmartPinRegistry() {
        }

        static public RegistryKey GetSmartPinKey() {
            return GetSmartPinKey(true);
        }

        /// <summary>
        /// With bWriteable false the key is only opened, so a missing key gives null. With true,
        /// CreateSubKey makes the key if it is absent. Exceptions such as denied access are logged
        /// and also give null, so callers must check the result.
        /// </summary>
        static public RegistryKey GetSmartPinKey(bool bWriteable) {
            RegistryKey rk = null;
            try {
                if (!bWriteable) {
                    rk = Registry.LocalMachine.OpenSubKey(SMARTPIN_KEY);
                }
                else {
                    rk = Registry.LocalMachine.CreateSubKey(SMARTPIN_KEY);
                }
            }
            catch (Exception e) {
                Utility.AsmDebug.WriteLine("GetSmartPinKey: " + e.ToString());
            }
            if (rk == null) {
                Utility.AsmDebug.WriteLine("GetSmartPinKey: SmartPin key not found");
            }
            return rk;
        }

        static public RegistryKey GetSmartPinDriverKey() {
            return GetSmartPinDriverKey(true);
        }

        /// <summary>
        /// Same open-or-create rules as GetSmartPinKey, applied to BCPARAMS_KEY; its log lines
        /// carry the GetSmartPinKey prefix.
        /// </summary>
        static public RegistryKey GetSmartPinDriverKey(bool bWriteable) {
            RegistryKey rk = null;
            try {
                if (!bWriteable) {
                    rk = Registry.LocalMachine.OpenSubKey(BCPARAMS_KEY);
                }
                else {
                    rk = Registry.LocalMachine.CreateSubKey(BCPARAMS_KEY);
                }
            }
            catch (Exception e) {
                Utility.AsmDebug.WriteLine("GetSmartPinKey: " + e.ToString());
            }
            if (rk == null) {
                Utility.AsmDebug.WriteLine("GetSmartPinKey: SmartPin key not found");
            }
            return rk;
        }

        /// <summary>
        /// Maps a stored 0 to false and any other int to true, so 2 gives true. bDefault changes
        /// only on success. A null key, a missing value (unboxing null throws) or a non-int value
        /// leaves it as passed and returns false.
        /// </summary>
        static public bool GetBoolValue(RegistryKey rk, string strValueName, ref bool bDefault) {
            bool success = true;
            try {
                int i = (int)rk.GetValue(strValueName);
                if (i == 0) {
                    bDefault = false;
                }
                else {
                    bDefault = true;
                }
            }
            catch (Exception e) {
                Utility.AsmDebug.WriteLine("GetBoolValue: " + e.ToString());
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Same rules as GetBoolValue: iDefault stays untouched and the method returns false for a
        /// null key, a missing value, or a value not stored as a 32-bit int, such as a QWORD read
        /// back as long.
        /// </summary>
        static public bool GetIntValue(RegistryKey rk, string strValueName, ref int iDefault) {
            bool success = true;
            try {
                iDefault = (int)rk.GetValue(strValueName);
            }
            catch (Exception e) {
                Utility.AsmDebug.WriteLine("GetIntValue: " + e.ToString());
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Stores 1 or 0 as an int so that GetBoolValue reads it back; a null or read-only key is
        /// logged and returns false.
        /// </summary>
        static public bool SetBoolValue(RegistryKey rk, string strValueName, bool bValue) {
            bool success = true;
            try {
                int iValue = 0;
                if (bValue) {
                    iValue = 1;
                }
                rk.SetValue(strValueName, iValue);
            }
            catch (Exception e) {
                Utility.AsmDebug.WriteLine("SetBoolValue: " + e.ToString());
                success = false;
            }
            return success;
        }

        static public bool SetIntValue(RegistryKey rk, string strValueName, int nValue) {
            bool success = true;
            try {
                rk.SetValue(strValueName, nValue);
            }
            catch (Exception e) {
                Utility.AsmDebug.WriteLine("SetIntValue: " + e.ToString());
                success = false;
            }
            return success;
        }

        /// <summary>
        /// A null value or a null key is skipped.
        /// </summary>
        static public void SetStringValue(ref RegistryKey rk, string strValueName, string strValue) {
            // Unlike the other setters there is no try/catch, so a write failure, such as on a
            // read-only key, propagates to the caller.
            if (rk != null && strValue != null) {
                rk.SetValue(strValueName, strValue);
            }
        }

        /// <summary>
        /// A missing value casts to null and still returns true, so callers should check the string
        /// as well as the result. A non-string value, such as an int or a multi-string array, fails
        /// the cast and leaves iDefault as passed.
        /// </summary>
        static public bool GetStringValue(RegistryKey rk, string strValueName, ref string iDefault) {
            bool success = true;
            try {
                iDefault = (string)rk.GetValue(strValueName);
            }
            catch (Exception e) {
                Utility.AsmDebug.WriteLine("GetStringValue: " + e.ToString());
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Stores the old bytes followed by the new ones, so a stored {1,2} plus {3} becomes
        /// {1,2,3}; an absent value is set to data alone. A null key, null data or a value of
        /// another type throws, is traced, and returns false.
        /// </summary>
        static public bool AppendBinaryData(string keyname, byte[] data) {
            bool success = true;
            try {
                RegistryKey rk = SmartPinRegistry.GetSmartPinDriverKey(true);
                byte[] obj = (byte[])rk.GetValue(keyname);
                if (obj == null) {
                    rk.SetValue(keyname, data);
                }
                else {
                    byte[] narray = new byte[data.Length + obj.Length];
                    for (int i = 0; i < obj.Length; i++) {
                        narray[i] = obj[i];
                    }
                    for (int i = 0; i < data.Length; i++) {
                        narray[obj.Length + i] = data[i];
                    }
                    rk.SetValue(keyname, narray);
                }
                rk.Close();
            }
            catch (Exception e) {
                System.Diagnostics.Trace.WriteLine(e.Message);
                System.Diagnostics.Trace.WriteLine(e.Source);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Adds nCount to an int on the driver key, treating an absent value as 0. A first call
        /// with 5 stores 5; a second call with 3 stores 8. A value of another type fails the cast
        /// and returns false.
        /// </summary>
        static public bool IncrementCount(string keyname, int nCount) {
            bool success = true;
            try {
                RegistryKey rk = SmartPinRegistry.GetSmartPinDriverKey(true);
                int count = (int)rk.GetValue(keyname, 0);
                count += nCount;
                rk.SetValue(keyname, count);
                rk.Close();
            }
            catch (Exception e) {
                System.Diagnostics.Trace.WriteLine(e.Message);
                System.Diagnostics.Trace.WriteLine(e.Source);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Updates the visualizer keys in the registry directly using the supplied values
        /// </summary>
        static public void SetVisualizerKeys(double PercentFull, ulong ActualSize, ulong CacheSize) {
            string free_units = null;
            string used_units = null;
            // Percentages are truncated, not rounded: 42.7 gives 42 full and 57 free (from 57.3),
            // which sum to 99.
            string strPercentFull = ((int)PercentFull).ToString();
            string strPercentFree = ((int)(100.0 - PercentFull)).ToString();
            // Clamps to zero when used exceeds the cache, because ulong subtraction would
            // otherwise wrap to a huge number.
            ulong freespace = (CacheSize >= ActualSize ? CacheSize - ActualSize : 0);
            string spaceUsed = ConvertProfileSizeToStr(ActualSize, out used_units);
            string spaceFree = ConvertProfileSizeToStr(freespace, out free_units);
            // If the key cannot be opened, rk is null, so each SetStringValue skips its write and
            // nothing throws.
            RegistryKey rk = SmartPinRegistry.GetSmartPinKey();
            SetStringValue(ref rk, SMARTPIN_PERCENTFULL_KEY, strPercentFull);
            SetStringValue(ref rk, SMARTPIN_PERCENTFREE_KEY, strPercentFree);
            SetStringValue(ref rk, SMARTPIN_SPACEUSED_KEY, spaceUsed);
            SetStringValue(ref rk, SMARTPIN_SPACEFREE_KEY, spaceFree);
            SetStringValue(ref rk, SMARTPIN_SPACEFREEUNITS_KEY, free_units);
            SetStringValue(ref rk, SMARTPIN_SPACEUSEDUNITS_KEY, used_units);
            rk?.Close();
        }
        static public void SetVisualizerStateKey(int state) {
            RegistryKey rk = SmartPinRegistry.GetSmartPinKey();
            SetIntValue(rk, SMARTPIN_ACTIVESTATE_KEY, state);
            rk?.Close();
        }
        /// <summary>
        /// A null ProfileName leaves the stored value as it was rather than clearing it;
        /// SetApplicationPath behaves the same way.
        /// </summary>
        static public void SetCurrentProfile(string ProfileName) {
            RegistryKey rk = SmartPinRegistry.GetSmartPinKey();
            SetStringValue(ref rk, SMARTPIN_CURRENTPROFILE_KEY, ProfileName);
            rk?.Close();
        }
        static public void SetApplicationPath(string AppPath) {
            RegistryKey rk = SmartPinRegistry.GetSmartPinKey();
            SetStringValue(ref rk, SMARTPIN_APPLICATIONPATH_KEY, AppPath);
            rk?.Close();
        }
        /// <summary>
        /// Properly formats and converts the supplied size and units
        /// </summary>
        /// <param name="profileSize"></param>
        /// <param name="units"></param>
        /// <returns></returns>
        static public string ConvertProfileSizeToStr(ulong profileSize, out string units) {
            double size;
            // Each band picks a unit and a number of decimals. Under 100 bytes the size stays in
            // B; from 100 to 1023 bytes it shows fractional KB, so 300 gives 0.29.
            if (profileSize < 100) {
                size = profileSize;
                units = "B";
            }
            else if (profileSize < 1024) {
                size = Math.Round((profileSize / 1024.0), 2);
                units = "KB";
            }
            else if (profileSize < 512000) {
                // Whole KB. Math.Round's default rounds midpoints to even, so 1536 bytes (1.5 KB)
                // and 2560 bytes (2.5 KB) both show 2.
                size = Math.Round((profileSize / 1024.0), 0);
                units = "KB";
            }
            else if (profileSize < 1048576) {
                // From 512000 up to just under 1 MiB the size shows one decimal of MB, so 600000
                // gives 0.6.
                size = Math.Round((profileSize / 1048576.0), 1);
                units = "MB";
            }
            else if (profileSize < 104857600) {
                size = Math.Round((profileSize / 1048576.0), 0);
                units = "MB";
            }
            else if (profileSize < 1073741824) {
                // From 100 MiB to just under 1 GiB the size shows two decimals of GB, so 536870912
                // gives 0.5. From 1 GiB up it shows one decimal, so 1610612736 gives 1.5.
                size = Math.Round((profileSize / 1073741824.0), 2);
                units = "GB";
            }
            else {
                size = Math.Round((profileSize / 1073741824.0), 1);
                units = "GB";
            }

            // double.ToString uses the current culture, so the decimal separator may be a comma.
            return size.ToString();
        }
    }
}
