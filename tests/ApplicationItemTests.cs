/*
 * Checks ApplicationFileItem and ApplicationItem against the in-memory cache device and volume
 * that TestMachine resets before each test: how a file's LBA data is kept or read again when it is
 * enabled, which errors pinning and unpinning throw and with which codes, and when an
 * application's Pin does nothing, stops early, or reports the files that failed.
 */
using System.IO;
using Intel.SmartPinLib.ProfileManager;
using Xunit;

namespace Intel.SmartPinLib.Tests {
    public class ApplicationItemTests {
        public ApplicationItemTests() {
            TestMachine.Reset();
        }

        static ApplicationFileItem FileItem(string path) {
            ApplicationFileItem file = new ApplicationFileItem();
            file.Path = path;
            return file;
        }

        [Fact]
        public void EnablingAPinnedFile_ReadsItsLBADataAgain() {
            string path = TestMachine.MakeFile(10000);
            ApplicationFileItem file = FileItem(path);
            int changes = 0;
            file.OnEnabledChangedEvent += delegate { changes++; };
            file.Pin();
            // Kept so the next asserts can tell whether the LBA data is the same array or was read
            // again.
            byte[] pinnedData = file.LBAData;

            // Rewriting the file changes its length and write time, so the volume gives it a new
            // cluster run the next time it is asked.
            File.WriteAllBytes(path, new byte[20000]);
            file.Enabled = false;
            // Disabling keeps the data from the pin, not a fresh read.
            Assert.Same(pinnedData, file.LBAData);
            file.Enabled = true;
            Assert.NotEqual(pinnedData, file.LBAData);
            // 20000 bytes fill five 4096-byte clusters, which is 40 of the volume's 512-byte
            // sectors.
            Assert.Equal(40, DefragUtils.BytesToRanges(file.LBAData)[0].Count);

            File.Delete(path);
            file.Enabled = false;
            file.Enabled = true;
            Assert.Null(file.LBAData);
            // The count expects one event for each of the four Enabled assignments and none from
            // Pin.
            Assert.Equal(4, changes);
        }

        [Fact]
        public void FilePinAndUnpin_ThrowWithThePathAndErrorCode() {
            ApplicationFileItem missing = FileItem(TestMachine.MissingFile());
            ApplicationFileItemPinException pinError = Assert.Throws<ApplicationFileItemPinException>(() => missing.Pin());
            Assert.Equal(missing.Path, pinError.FilePath);
            // 2 is the file-not-found code that NativeMethods.CreateFile sets when the file's
            // folder exists.
            Assert.Equal(2, pinError.SystemErrorCode);

            ApplicationFileItem file = FileItem(TestMachine.MakeFile(10000));
            file.Pin();
            TestMachine.RemoveDevice();
            ApplicationFileItemUnpinException unpinError = Assert.Throws<ApplicationFileItemUnpinException>(() => file.Unpin());
            Assert.NotEqual(0, unpinError.SystemErrorCode);
            // A failed unpin leaves the file's LBA data in place.
            Assert.NotNull(file.LBAData);
        }

        [Fact]
        public void Pin_DoesNothingForADisabledApplication_AndStopsWhenCancelled() {
            ApplicationItem app = new ApplicationItem();
            app.Files.Add(FileItem(TestMachine.MakeFile(10000)));
            app.Files.Add(FileItem(TestMachine.MakeFile(10000)));
            bool pinEvent = false;
            app.OnPinEvent += delegate { pinEvent = true; };
            // Cancelling from the first file's event stops the loop before the second file, so the
            // application's own pin event never fires.
            app.OnPinFileEvent += delegate { app.CancelAllOperations(); };

            // A new ApplicationItem is not enabled, so this Pin leaves every file untouched.
            app.Pin();
            Assert.Null(app.Files[0].LBAData);

            app.Enabled = true;
            app.Pin();
            Assert.NotNull(app.Files[0].LBAData);
            Assert.Null(app.Files[1].LBAData);
            Assert.False(pinEvent);
        }

        [Fact]
        public void ApplicationPinFailure_ThrowsWithTheFailedFiles() {
            ApplicationItem app = new ApplicationItem();
            app.Name = "Broken";
            app.Enabled = true;
            app.Files.Add(FileItem(TestMachine.MissingFile()));
            ApplicationFileItemList reported = null;
            app.OnPinFailureEvent += delegate(object sender, ApplicationItemFailureEventArgs e) { reported = e.AppFiles; };

            ApplicationItemPinException error = Assert.Throws<ApplicationItemPinException>(() => app.Pin());

            Assert.Equal("Broken", error.Name);
            // The exception and the failure event must carry the same list object.
            Assert.Same(app.Files[0], Assert.Single(error.Files));
            Assert.Same(error.Files, reported);
        }
    }
}
