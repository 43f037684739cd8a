/*
 * Checks ProfileItem against the in-memory cache device and volume that TestMachine resets before
 * each test. The tests cover how applications are added, copied and removed with shared files
 * counted once, how enabling a profile enables its applications and makes pinning start, and how
 * pinned sizes, the pinned set and the percent-full registry value follow. They also cover
 * validation of missing files, the update pass that moves a rewritten file's range, XML round
 * trips, and failure reports. Profile pins run in the background, so tests wait on handles set
 * from the profile's events before they assert.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Intel.SmartPin;
using Intel.SmartPinLib.ProfileManager;
using Intel.SmartPinLib.Reg;
using Microsoft.Win32;
using Xunit;

namespace Intel.SmartPinLib.Tests {
    public class ProfileItemTests {
        public ProfileItemTests() {
            TestMachine.Reset();
        }

        static ApplicationItem App(string name, params string[] paths) {
            ApplicationItem app = new ApplicationItem();
            app.Name = name;
            foreach (string path in paths) {
                ApplicationFileItem file = new ApplicationFileItem();
                file.Path = path;
                app.Files.Add(file);
            }
            return app;
        }

        /// <summary>
        /// Reads the whole pinned set from the device in address order, up to 256 entries, and
        /// keeps only the entries written.
        /// </summary>
        static READYDRIVE_LBA_RANGE[] PinnedRanges() {
            READYDRIVE_LBA_RANGE[] buffer = new READYDRIVE_LBA_RANGE[256];
            ushort actual = 0, pending = 0;
            HWInterface.QueryPinned(true, 0, 0, 4, buffer, ref actual, ref pending);
            return buffer.Take(actual).ToArray();
        }

        [Fact]
        public void Applications_AddAndRemove_CountSharedFilesOnce() {
            ProfileItem profile = new ProfileItem("Work");
            string shared = TestMachine.MakeFile(1000);
            int added = 0, removed = 0;
            profile.OnAddAppEvent += delegate { added++; };
            profile.OnRemoveAppEvent += delegate { removed++; };
            ApplicationItem template = App("One", shared, TestMachine.MakeFile(3000));

            // AddApplication stores a copy of the template, not the template itself.
            ApplicationItem one = profile.AddApplication(template);
            ApplicationItem two = profile.AddApplication(App("Two", shared, TestMachine.MakeFile(5000)), null);

            Assert.NotSame(template, one);
            // A name matching an existing application regardless of case returns that application
            // and raises no add event, which is why the count below stays at 2.
            Assert.Same(one, profile.AddApplication(App("ONE")));
            // The shared 1000-byte file counts once: 1000 + 3000 + 5000 = 9000.
            Assert.Equal(9000UL, profile.ProfileInfo.ActualSize);
            one.Files.RemoveAt(1);
            // Removing the 3000-byte file from the application lowers the profile's size at once:
            // 9000 - 3000 = 6000.
            Assert.Equal(6000UL, profile.ProfileInfo.ActualSize);
            profile.RemoveApplication(one);
            // Application Two still holds the shared file, so removing One leaves 1000 + 5000.
            Assert.Equal(6000UL, profile.ProfileInfo.ActualSize);
            profile.RemoveApplication(two);
            Assert.Equal(0UL, profile.ProfileInfo.ActualSize);
            Assert.Equal(2, added);
            Assert.Equal(2, removed);
            Assert.Empty(profile.Applications);
        }

        [Fact]
        public void EnableAndDisable_SetTheProfileAndItsApplications() {
            ProfileItem profile = new ProfileItem("Work");
            ApplicationItem app = profile.AddApplication(App("One", TestMachine.MakeFile(1000)));
            // Adding an application to a disabled profile leaves the application disabled.
            Assert.False(app.Enabled);

            profile.Enable();
            Assert.True(profile.ProfileInfo.Enabled);
            Assert.True(app.Enabled);

            profile.Disable();
            Assert.False(profile.ProfileInfo.Enabled);
            Assert.False(app.Enabled);
        }

        [Fact]
        public void Pin_PinsEveryApplicationOfAnEnabledProfile() {
            string first = TestMachine.MakeFile(10000);
            string second = TestMachine.MakeFile(20000);
            ProfileItem profile = new ProfileItem("Work");
            profile.AddApplication(App("One", first));
            profile.AddApplication(App("Two", second));
            CountdownEvent appsPinned = new CountdownEvent(2);
            ManualResetEvent profilePinned = new ManualResetEvent(false);
            profile.OnPinAppEvent += delegate { appsPinned.Signal(); };
            profile.OnPinEvent += delegate { profilePinned.Set(); };

            profile.Pin();
            // The profile is not enabled, so Pin starts nothing; the pause gives any background
            // work time before checking that nothing was pinned.
            Thread.Sleep(300);
            Assert.False(SmartPinClass.IsFilePinned(first));

            profile.Enable();
            profile.Pin();
            TestMachine.Wait(appsPinned.WaitHandle);
            TestMachine.Wait(profilePinned);
            Assert.True(SmartPinClass.IsFilePinned(first));
            Assert.True(SmartPinClass.IsFilePinned(second));
            // PinnedSize is the two files' byte sizes, 10000 + 20000.
            Assert.Equal(30000UL, profile.ProfileInfo.PinnedSize);
        }

        [Fact]
        public void AddingToAnEnabledProfile_PinsTheApplication_AndRemovingItUnpinsIt() {
            TestMachine.Reset(1);
            string first = TestMachine.MakeFile(100000);
            string second = TestMachine.MakeFile(150000);
            ProfileItem profile = new ProfileItem("Work");
            profile.Enable();
            AutoResetEvent pinned = new AutoResetEvent(false);
            ManualResetEvent unpinned = new ManualResetEvent(false);
            profile.OnPinAppEvent += delegate { pinned.Set(); };
            profile.OnUnpinAppEvent += delegate { unpinned.Set(); };

            // Adding an application to an enabled profile starts its pin in the background; the
            // AutoResetEvent lets the same handle wait again for the second application.
            ApplicationItem app = profile.AddApplication(App("One", first, second));
            TestMachine.Wait(pinned);

            Assert.True(SmartPinClass.IsFilePinned(first));
            Assert.True(SmartPinClass.IsFilePinned(second));
            Assert.Equal(250000UL, profile.ProfileInfo.PinnedSize);
            using (RegistryKey rk = SmartPinRegistry.GetSmartPinKey(false)) {
                // The percent-full value is stored in the registry as a string.
                Assert.Equal("23", rk.GetValue(SmartPinRegistry.SMARTPIN_PERCENTFULL_KEY));
            }

            string third = TestMachine.MakeFile(50000);
            profile.AddApplication(App("Two", third));
            TestMachine.Wait(pinned);
            // Removing an application from an enabled profile unpins its files in the background,
            // and only the removed application's files leave the pinned set.
            profile.RemoveApplication(app);
            TestMachine.Wait(unpinned);

            Assert.False(SmartPinClass.IsFilePinned(first));
            Assert.False(SmartPinClass.IsFilePinned(second));
            Assert.True(SmartPinClass.IsFilePinned(third));
            // Only the third file's 50000 bytes stay pinned.
            Assert.Equal(50000UL, profile.ProfileInfo.PinnedSize);
            Assert.Null(app.Files[0].LBAData);
        }

        [Fact]
        public void Unpin_EmptiesThePinnedSetAndClearsTheFiles() {
            ProfileItem profile = new ProfileItem("Work");
            profile.Enable();
            ManualResetEvent pinned = new ManualResetEvent(false);
            bool unpinEvent = false;
            profile.OnPinAppEvent += delegate { pinned.Set(); };
            profile.OnUnpinEvent += delegate { unpinEvent = true; };
            ApplicationItem app = profile.AddApplication(App("One", TestMachine.MakeFile(10000), TestMachine.MakeFile(20000)));
            TestMachine.Wait(pinned);

            // Unpin finishes before it returns: its results and its event are checked with no
            // wait.
            profile.Unpin();

            // Unpinning the whole profile empties the device's pinned set.
            Assert.Empty(PinnedRanges());
            Assert.All(app.Files, file => Assert.Null(file.LBAData));
            Assert.True(unpinEvent);
        }

        [Fact]
        public void SharedFile_StaysPinnedUntilTheLastApplicationHoldingItLetsGo() {
            string shared = TestMachine.MakeFile(10000);
            string own = TestMachine.MakeFile(20000);
            ProfileItem profile = new ProfileItem("Work");
            ApplicationItem one = profile.AddApplication(App("One", shared, own));
            ApplicationItem two = profile.AddApplication(App("Two", shared, TestMachine.MakeFile(30000)));
            profile.Enable();
            // Pinning through the applications runs at once, so the size is checked with no wait:
            // 10000 + 20000 + 30000 = 60000.
            one.Pin();
            two.Pin();
            Assert.Equal(60000UL, profile.ProfileInfo.PinnedSize);

            one.Unpin();
            // Application Two still holds the shared file, so the device keeps it pinned.
            Assert.True(SmartPinClass.IsFilePinned(shared));
            Assert.False(SmartPinClass.IsFilePinned(own));
            // Only One's own 20000-byte file is taken off: 60000 - 20000 = 40000.
            Assert.Equal(40000UL, profile.ProfileInfo.PinnedSize);

            two.Unpin();
            Assert.False(SmartPinClass.IsFilePinned(shared));
            Assert.Equal(0UL, profile.ProfileInfo.PinnedSize);
        }

        [Fact]
        public void Validate_NamesTheMissingFilesAndTheirApplications() {
            string kept = TestMachine.MakeFile(1000);
            string deleted = TestMachine.MakeFile(1000);
            ProfileItem profile = new ProfileItem("Work");
            profile.AddApplication(App("Fine", kept));
            ApplicationItem broken = profile.AddApplication(App("Broken", kept, deleted));
            ApplicationItemList invalidApps;
            ApplicationFileItemList invalidFiles;
            // Validate returns true while every file of every application exists.
            Assert.True(profile.Validate(out invalidApps, out invalidFiles));

            File.Delete(deleted);

            Assert.False(profile.Validate(out invalidApps, out invalidFiles));
            // The kept file is in both applications, yet only the application holding the deleted
            // file is reported.
            Assert.Same(broken, Assert.Single(invalidApps));
            Assert.Equal(deleted, Assert.Single(invalidFiles).Path);
        }

        [Fact]
        public void UpdatePass_MovesThePinnedRangeOfARewrittenFile() {
            string moved = TestMachine.MakeFile(10000);
            string still = TestMachine.MakeFile(10000);
            ProfileItem profile = new ProfileItem("Work");
            profile.Enable();
            ManualResetEvent pinned = new ManualResetEvent(false);
            ManualResetEvent updated = new ManualResetEvent(false);
            profile.OnPinAppEvent += delegate { pinned.Set(); };
            profile.OnUpdateCompleteEvent += delegate { updated.Set(); };
            ApplicationItem app = profile.AddApplication(App("One", moved, still));
            TestMachine.Wait(pinned);
            READYDRIVE_LBA_RANGE oldRange = DefragUtils.BytesToRanges(app.Files[0].LBAData)[0];
            byte[] stillData = app.Files[1].LBAData;

            // The new length and write time make the volume place the file at a new cluster run
            // the next time it is read.
            File.WriteAllBytes(moved, new byte[20000]);
            profile.StartUpdate();
            // The update pass runs in the background; OnUpdateCompleteEvent marks the end of one
            // pass.
            TestMachine.Wait(updated);
            profile.StopUpdate();

            READYDRIVE_LBA_RANGE newRange = DefragUtils.BytesToRanges(app.Files[0].LBAData)[0];
            // 20000 bytes take five 4096-byte clusters, which is 40 of the volume's 512-byte
            // sectors.
            Assert.Equal(40, newRange.Count);
            Assert.DoesNotContain(oldRange, PinnedRanges());
            Assert.Contains(newRange, PinnedRanges());
            // The old range is replaced, not added to: still one range for each file.
            Assert.Equal(2, PinnedRanges().Length);
            // An unchanged file keeps the same LBA data array through the pass.
            Assert.Same(stillData, app.Files[1].LBAData);
            Assert.True(SmartPinClass.IsFilePinned(moved));
        }

        [Fact]
        public void Copy_HoldsTheSameApplicationsInANewList() {
            ProfileItem profile = new ProfileItem("Work");
            ApplicationItem app = profile.AddApplication(App("One", TestMachine.MakeFile(3000)));

            // The copy constructor shares the application objects but keeps them in its own list.
            ProfileItem copy = new ProfileItem(profile);

            Assert.Equal("Work", copy.ProfileInfo.Name);
            Assert.Equal(3000UL, copy.ProfileInfo.ActualSize);
            Assert.Same(app, Assert.Single(copy.Applications));
            Assert.False(copy == profile);
            copy.AddApplication(App("Two", TestMachine.MakeFile(1000)));
            // Adding to the copy leaves the source profile's list and size as they were.
            Assert.Single(profile.Applications);
            Assert.Equal(4000UL, copy.ProfileInfo.ActualSize);
        }

        [Fact]
        public void XmlSerializer_SavesAndLoadsAProfileAndAProfileList() {
            string first = TestMachine.MakeFile(3000);
            string second = TestMachine.MakeFile(5000);
            ApplicationItem template = App("One", first, second);
            template.Type = ApplicationItemType.CustomFileSet;
            // Only the first file is pinned, so after loading the pinned size is its 3000 bytes
            // alone.
            template.Files[0].Pin();
            template.Files[1].Enabled = false;
            ProfileItem profile = new ProfileItem("Work");
            profile.AddApplication(template);
            StringWriter text = new StringWriter();

            new XmlSerializer(typeof(ProfileItem)).Serialize(text, profile);
            // Serializes to text and reads it back, so the asserts below check what survives the
            // round trip.
            ProfileItem loaded = (ProfileItem)new XmlSerializer(typeof(ProfileItem)).Deserialize(new StringReader(text.ToString()));

            Assert.Equal("Work", loaded.ProfileInfo.Name);
            Assert.Equal(3000UL, loaded.ProfileInfo.ActualSize);
            ApplicationItem app = Assert.Single(loaded.Applications);
            Assert.Equal("One", app.Name);
            Assert.Equal(ApplicationItemType.CustomFileSet, app.Type);
            Assert.Equal(new[] { first, second }, app.Files.Select(file => file.Path));
            Assert.Equal(new[] { 3000UL, 5000UL }, app.Files.Select(file => file.ActualSize));
            // The loaded LBA data must equal the pinned data byte for byte.
            Assert.Equal(template.Files[0].LBAData, app.Files[0].LBAData);
            Assert.False(app.Files[1].Enabled);
            Assert.Equal(3000UL, loaded.ProfileInfo.PinnedSize);

            ProfileInfoItemList list = new ProfileInfoItemList();
            list.Add(new ProfileInfoItem("Work"));
            list.Add(new ProfileInfoItem("Games"));
            list[1].ActualSize = 4096;
            list[1].Enabled = true;
            text = new StringWriter();
            new XmlSerializer(typeof(ProfileInfoItemList)).Serialize(text, list);
            // The profile info list round-trips on its own, keeping order, size and the enabled
            // flag.
            ProfileInfoItemList loadedList = (ProfileInfoItemList)new XmlSerializer(typeof(ProfileInfoItemList)).Deserialize(new StringReader(text.ToString()));
            Assert.Equal(new[] { "Work", "Games" }, loadedList.Select(info => info.Name));
            Assert.Equal(4096UL, loadedList[1].ActualSize);
            Assert.True(loadedList[1].Enabled);
        }

        [Fact]
        public void PinFailure_ReportsTheFilesThatFailed_AndPinsTheRest() {
            string good = TestMachine.MakeFile(10000);
            string missing = TestMachine.MissingFile();
            ProfileItem profile = new ProfileItem("Work");
            profile.Enable();
            ManualResetEvent failed = new ManualResetEvent(false);
            ApplicationFileItemList failedFiles = null;
            bool pinEvent = false;
            profile.OnPinAppFailureEvent += delegate(object sender, ApplicationItemFailureEventArgs e) {
                failedFiles = e.AppFiles;
                failed.Set();
            };
            profile.OnPinAppEvent += delegate { pinEvent = true; };

            // The missing file comes first in the list, yet the good file after it is still
            // pinned.
            profile.AddApplication(App("Broken", missing, good));
            TestMachine.Wait(failed);

            Assert.Equal(missing, Assert.Single(failedFiles).Path);
            Assert.True(SmartPinClass.IsFilePinned(good));
            // A failed application raises the failure event in place of the pin event.
            Assert.False(pinEvent);
        }
    }
}
