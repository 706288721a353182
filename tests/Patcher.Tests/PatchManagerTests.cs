/*
 * End-to-end tests of PatchManager against a PatchServer on the loopback address. Each test gets
 * its own server and empty local folder, fills the server with Add and Publish, and Dispose
 * removes both afterwards. The tests follow whole patch runs: filling a folder and then finding
 * nothing to do, repair mode and hash checks, progress reporting, a kept settings file, a missing
 * version file, a data file with an unsafe path, cancelling from CheckCompleted, and retrying
 * after a login is asked for. Record turns the manager's outcome events into strings so their
 * order can be asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Patcher.Client;
using Patcher.Files;
using Patcher.Manager;
using Xunit;

namespace Patcher.Tests
{
    public sealed class PatchManagerTests : IDisposable
    {
        private readonly PatchServer mServer = new PatchServer();
        private readonly string mLocal = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            mServer.Dispose();
            Directory.Delete(mLocal, true);
        }

        /// <summary>
        /// Handlers are added, not replaced, so calling Record partway through captures only the
        /// runs that follow. FileRequestFailed entries carry the reason so failures can be told
        /// apart.
        /// </summary>
        private static List<string> Record(PatchManager manager)
        {
            var events = new List<string>();
            manager.FileRequestFailed += (sender, e) => events.Add("FileRequestFailed " + e.Reason);
            manager.PatchDataLoadSucceeded += (sender, e) => events.Add("PatchDataLoadSucceeded");
            manager.PatchDataLoadFailed += (sender, e) => events.Add("PatchDataLoadFailed");
            manager.PatchSucceeded += (sender, e) => events.Add("PatchSucceeded");
            manager.PatchFailed += (sender, e) => events.Add("PatchFailed");
            return events;
        }

        [Fact]
        public void PatchFillsAnEmptyFolderThenFindsNothingToDo()
        {
            PatcherFile top = mServer.Add("top.txt", new byte[] { 1, 2, 3 });
            PatcherFile nested = mServer.Add("sub/nested.bin", new byte[5000]);
            mServer.Publish(top, nested);
            var manager = new PatchManager();

            // The first run downloads both files, creating sub for the nested one, and sets each
            // local write time to the time listed in the data file.
            Assert.Equal(PatchResult.UpdateSucceeded, manager.Patch(mLocal, mServer.Url));
            var listed = new PatcherDataFile();
            listed.Load(Path.Combine(mServer.Root, PatcherDataFile.DefaultName));
            Assert.Equal(2, listed.Files.FileCount);
            foreach (PatcherFile file in listed.Files)
            {
                string local = Path.Combine(mLocal, file.LocalFile);
                Assert.Equal(File.ReadAllBytes(Path.Combine(mServer.Root, file.LocalFile)), File.ReadAllBytes(local));
                Assert.Equal(file.LastModifiedTimeUtc, File.GetLastWriteTimeUtc(local));
            }

            // With the folder up to date, the second run asks only for the version file: every
            // logged request is for PatcherVersionFile.DefaultName.
            mServer.Requests.Clear();
            Assert.Equal(PatchResult.NoUpdateNeeded, manager.Patch(mLocal, mServer.Url));
            Assert.All(mServer.Requests, path => Assert.Equal("/" + PatcherVersionFile.DefaultName, path));

            // Repair mode finds changed bytes under the listed size and time.
            string localNested = Path.Combine(mLocal, "sub/nested.bin");
            DateTime written = File.GetLastWriteTimeUtc(localNested);
            // The new content has the same 5000-byte size and the old write time but different
            // bytes, so a normal run sees nothing to do.
            File.WriteAllBytes(localNested, Enumerable.Repeat((byte)1, 5000).ToArray());
            File.SetLastWriteTimeUtc(localNested, written);
            Assert.Equal(PatchResult.NoUpdateNeeded, manager.Patch(mLocal, mServer.Url));
            manager.RepairMode = true;
            Assert.Equal(PatchResult.UpdateSucceeded, manager.Patch(mLocal, mServer.Url));
            Assert.Equal(new byte[5000], File.ReadAllBytes(localNested));

            // A served file that differs from its listed hash is refused.
            File.WriteAllBytes(Path.Combine(mServer.Root, "top.txt"), new byte[] { 3, 2, 1 });
            // The local copy is deleted so the file must be downloaded again. Its listed hash
            // still matches the old bytes, and RepairMode is still on from above.
            File.Delete(Path.Combine(mLocal, "top.txt"));
            List<string> events = Record(manager);
            Assert.Equal(PatchResult.UpdateFailed, manager.Patch(mLocal, mServer.Url));
            // The data file loads, the one download is refused with BadFileHash, and the run
            // fails.
            Assert.Equal(new[] { "PatchDataLoadSucceeded", "FileRequestFailed BadFileHash", "PatchFailed" }, events);
        }

        [Fact]
        public void DownloadReportsProgressAndFetchesEachFileOnce()
        {
            // The file is large enough that its download reports more than one Update. Each Update
            // is at or past the previous count, and the last is the full size.
            mServer.Publish(mServer.Add("large.bin", new byte[200000]));
            var manager = new PatchManager();
            var updates = new List<long>();
            manager.DownloadProgressChanged += (sender, e) =>
            {
                if (e.ChangeType == PatchDownloadProgressChangeType.Update)
                    updates.Add(e.BytesDownloadedInFile.Current);
            };

            Assert.Equal(PatchResult.UpdateSucceeded, manager.Patch(mLocal, mServer.Url));
            Assert.True(updates.Count > 1);
            Assert.Equal(updates.OrderBy(bytes => bytes), updates);
            Assert.Equal(200000, updates[updates.Count - 1]);
            // There is exactly one request for the file, so progress reporting and checking do not
            // fetch it a second time.
            Assert.Single(mServer.Requests, "/large.bin");
        }

        [Fact]
        public void ExistingIniIsKeptAndCountedAsDone()
        {
            PatcherFile data = mServer.Add("data.bin", new byte[100]);
            PatcherFile settings = mServer.Add("settings.ini", new byte[] { 1 });
            mServer.Publish(data, settings);
            string localSettings = Path.Combine(mLocal, "settings.ini");
            // The local settings.ini has other bytes and an older time, and the run must leave it
            // alone.
            File.WriteAllBytes(localSettings, new byte[] { 2, 2 });
            File.SetLastWriteTimeUtc(localSettings, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            var manager = new PatchManager();
            PatchDownloadProgressChangedEventArgs last = null;
            manager.DownloadProgressChanged += (sender, e) => last = e;

            Assert.Equal(PatchResult.UpdateSucceeded, manager.Patch(mLocal, mServer.Url));
            Assert.Equal(new byte[] { 2, 2 }, File.ReadAllBytes(localSettings));
            Assert.Equal(new byte[100], File.ReadAllBytes(Path.Combine(mLocal, "data.bin")));
            // The last progress event is for the kept file, and it still counts as patched: 2 of 2
            // files and 101 bytes. That is the 100 of data.bin plus the 1 listed for settings.ini,
            // although its local bytes are unchanged.
            Assert.Equal(("settings.ini", PatchDownloadProgressChangeType.FileCompleted), (last.CurrentFile, last.ChangeType));
            Assert.Equal((2L, 2L), (last.FilesPatched.Current, last.FilesPatched.Total));
            Assert.Equal((101L, 101L), (last.BytesDownloadedInPatch.Current, last.BytesDownloadedInPatch.Total));
        }

        [Fact]
        public void PatchFailsWithoutAVersionFile()
        {
            var manager = new PatchManager();
            List<string> events = Record(manager);

            // Nothing is published, so the version file request gets a 404. That is reported as
            // FileNotFound before the data load fails and the patch fails.
            Assert.Equal(PatchResult.UpdateFailed, manager.Patch(mLocal, mServer.Url));
            Assert.Equal(new[] { "FileRequestFailed FileNotFound", "PatchDataLoadFailed", "PatchFailed" }, events);
        }

        [Fact]
        public void DataFileWithAnUnsafePathIsRefused()
        {
            var unsafeFile = new PatcherFile();
            // PatcherFile accepts "../x" and Publish saves it, listing ".." as a directory. The
            // refusal comes only when the data file is loaded.
            unsafeFile.LocalFile = unsafeFile.RemoteFile = "../x";
            mServer.Publish(unsafeFile);

            Assert.Throws<SerializationException>(() => new PatcherDataFile().Load(Path.Combine(mServer.Root, PatcherDataFile.DefaultName)));

            var manager = new PatchManager();
            List<string> events = Record(manager);
            Assert.Equal(PatchResult.UpdateFailed, manager.Patch(mLocal, mServer.Url));
            // There is no FileRequestFailed: both patch files are fetched, and it is the data
            // file's content that is refused.
            Assert.Equal(new[] { "PatchDataLoadFailed", "PatchFailed" }, events);
        }

        [Fact]
        public void CheckCompletedReportsTheWorkAndCanCancelIt()
        {
            PatcherFile first = mServer.Add("first.bin", new byte[300]);
            // The listed compressed size is lowered after Add, so the totals differ: 100 + 50 =
            // 150 bytes to download and 300 + 50 = 350 on disk.
            first.FileSizeCompressed = 100;
            PatcherFile second = mServer.Add("dir/second.bin", new byte[50]);
            mServer.Publish(first, second);
            var manager = new PatchManager();
            PatchCheckCompletedEventArgs seen = null;
            // Setting Cancel in the handler stops the run before anything is written. The run
            // fails and the folder stays empty, without even the dir subfolder.
            manager.CheckCompleted += (sender, e) => { seen = e; e.Cancel = true; };

            Assert.Equal(PatchResult.UpdateFailed, manager.Patch(mLocal, mServer.Url));
            Assert.Equal(2, seen.FileCount);
            Assert.Equal(150, seen.BytesToDownload);
            Assert.Equal(350, seen.BytesOnDisk);
            Assert.Empty(Directory.GetFileSystemEntries(mLocal));
        }

        [Fact]
        public void LoginIsAskedForAndRetried()
        {
            mServer.Publish(mServer.Add("secret.txt", new byte[] { 42 }));
            mServer.Login = "user:pass";
            var manager = new PatchManager();
            List<string> events = Record(manager);
            // This handler runs after Record's, so the failure is logged first. Credentials are
            // set on any failure, but Retry is asked only for AuthorizationRequired.
            manager.FileRequestFailed += (sender, e) =>
            {
                manager.Username = "user";
                manager.Password = "pass";
                e.Retry = e.Reason == FileRequestFailureReason.AuthorizationRequired;
            };

            Assert.Equal(PatchResult.UpdateSucceeded, manager.Patch(mLocal, mServer.Url));
            // Only the first request fails. Once credentials are set, every later request passes
            // the server's Basic check.
            Assert.Equal(new[] { "FileRequestFailed AuthorizationRequired", "PatchDataLoadSucceeded", "PatchSucceeded" }, events);
            Assert.Equal(new byte[] { 42 }, File.ReadAllBytes(Path.Combine(mLocal, "secret.txt")));
        }
    }
}
