/*
 * Pins the files named on the command line through a profile, waits for the profile to report
 * success or failure, and prints each pinned file's state and the profile's share of the cache. It
 * then unpins the profile and prints the same files again. The two profile event handlers share
 * one ManualResetEvent and the failedFiles variable with Main. The failure handler swaps in the
 * event's list, which both print loops use to skip the files that failed.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Intel.SmartPinLib;
using Intel.SmartPinLib.ProfileManager;
using Intel.SmartPinLib.Reg;

/// <summary>
/// Pins the files named on the command line through a profile, prints their pin state, then
/// unpins the profile and prints it again.
/// </summary>
class Program {
    static int Main(string[] args) {
        if (args.Length == 0) {
            Console.Error.WriteLine("usage: mono SmartPinExample.exe FILE...");
            return 1;
        }

        // The host's part: the driver records the cache's capacity in MB.
        using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(SmartPinRegistry.BCPARAMS_KEY)) {
            // A value that is already present is kept; only a missing one is set to 1024.
            if (rk.GetValue(SmartPinRegistry.BCCACHESIZE_REGKEY) == null) {
                rk.SetValue(SmartPinRegistry.BCCACHESIZE_REGKEY, 1024);
            }
        }

        ProfileItem profile = new ProfileItem("Example");
        profile.Enable();
        ManualResetEvent pinFinished = new ManualResetEvent(false);
        ApplicationFileItemList failedFiles = new ApplicationFileItemList();
        profile.OnPinAppEvent += delegate { pinFinished.Set(); };
        profile.OnPinAppFailureEvent += delegate(object sender, ApplicationItemFailureEventArgs e) {
            // This replaces the empty list from above, so when only the success event fires, every
            // file gets printed.
            failedFiles = e.AppFiles;
            pinFinished.Set();
        };

        ApplicationItem files = new ApplicationItem();
        files.Name = "Files";
        files.Type = ApplicationItemType.CustomFileSet;
        foreach (string arg in args) {
            ApplicationFileItem file = new ApplicationFileItem();
            file.Path = Path.GetFullPath(arg);
            files.Files.Add(file);
        }
        ApplicationItem app = profile.AddApplication(files);
        // Blocks until either handler sets the event, so the prints below never run before the pin
        // outcome is known.
        pinFinished.WaitOne();

        foreach (ApplicationFileItem file in failedFiles) {
            Console.WriteLine("failed to pin: " + file.Path);
        }
        foreach (ApplicationFileItem file in app.Files) {
            if (!failedFiles.Contains(file)) {
                PrintPinState(file.Path);
            }
        }
        ProfileInfoItem info = profile.ProfileInfo;
        Console.WriteLine("profile size: {0} {1}, {2}% of the cache", info.DisplaySize, info.DisplaySizeUnits, info.PercentFull);

        profile.Unpin();
        Console.WriteLine("after unpinning the profile:");
        foreach (ApplicationFileItem file in app.Files) {
            if (!failedFiles.Contains(file)) {
                PrintPinState(file.Path);
            }
        }
        return 0;
    }

    static void PrintPinState(string path) {
        FileData data = SmartPinClass.GetFileData(path);
        // Closes and zeroes the volume handle that GetFileData left in data; the statistics call
        // below runs without it.
        DefragUtils.SafeCloseHandle(ref data.hVolume);
        uint pinned = 0, cached = 0, stopped = 0, osPinned = 0;
        new SmartPinClass().GetFileStats(ref data, ref pinned, ref cached, ref stopped, ref osPinned);
        // Of the four counters only pinned is printed, against the nTotalLBA that the ref call
        // wrote back into data.
        Console.WriteLine("{0}: pinned {1}, {2} of {3} sectors", path, SmartPinClass.IsFilePinned(path), pinned, data.nTotalLBA);
    }
}
