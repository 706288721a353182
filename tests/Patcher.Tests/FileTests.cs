/*
 * Unit tests for the file layer. They check when a FileRequest decides a download is needed and
 * how it writes the result, and how PatcherDataFile and PatcherVersionFile survive a save and
 * load. They also check the hash used on files and the key behind the default save path.
 * FileRequestRules and DataAndVersionFilesRoundTrip also pin down which inputs are refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Patcher.Client;
using Patcher.Files;
using Xunit;

namespace Patcher.Tests
{
    public sealed class FileTests
    {
        [Fact]
        public void FileRequestRules()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // The local file is 10 bytes with this exact write time, so the checks below vary only
            // the listed size and time.
            var stamp = new DateTime(2020, 1, 2, 3, 4, 0, DateTimeKind.Utc);
            File.WriteAllBytes(Path.Combine(folder, "f.bin"), new byte[10]);
            File.SetLastWriteTimeUtc(Path.Combine(folder, "f.bin"), stamp);
            var request = new FileRequest();
            request.SetLocalFile(folder, "f.bin");
            request.LastModifiedTimeUtc = stamp;

            // Same size and time as on disk means no request. At 11 bytes the sizes differ, so a
            // request is needed. A size of -1 is not compared, so matching times again mean no
            // request, until the listed time moves one minute on.
            request.FileSize = 10;
            Assert.False(request.IsRequestNecessary());
            request.FileSize = 11;
            Assert.True(request.IsRequestNecessary());
            request.FileSize = -1;
            Assert.False(request.IsRequestNecessary());
            request.LastModifiedTimeUtc = stamp.AddMinutes(1);
            Assert.True(request.IsRequestNecessary());

            // Local names may not climb out of the folder, and an ftp address is refused as a
            // remote file.
            Assert.Throws<ArgumentException>(() => request.SetLocalFile(folder, "../f.bin"));
            Assert.Throws<ArgumentException>(() => request.RemoteFile = "ftp://localhost/f.bin");
        }

        [Fact]
        public void RequestOverALongerFileLeavesTheServedBytesAndTheWriteTime()
        {
            using var server = new PatchServer();
            server.Add("f.bin", new byte[] { 7, 8 });
            var request = new FileRequest();
            request.SetLocalFile(Directory.CreateTempSubdirectory().FullName, "f.bin");
            // The local file starts at 1000 bytes and the server holds 2, so the result shows
            // whether the old tail is cut off.
            File.WriteAllBytes(request.LocalFile, new byte[1000]);
            request.SetRemoteFile(server.Url, "f.bin");
            request.LastModifiedTimeUtc = new DateTime(2020, 1, 2, 3, 4, 0, DateTimeKind.Utc);

            // AlwaysRetrieve forces the download whatever the size and time say.
            // DontWriteTimestamp leaves the write time as the filesystem set it, not
            // LastModifiedTimeUtc.
            Assert.Equal(FileRequestResult.Updated, request.Request(FileRequestFlags.AlwaysRetrieve | FileRequestFlags.DontWriteTimestamp));
            Assert.Equal(new byte[] { 7, 8 }, File.ReadAllBytes(request.LocalFile));
            Assert.NotEqual(request.LastModifiedTimeUtc, File.GetLastWriteTimeUtc(request.LocalFile));
        }

        [Fact]
        public void DataAndVersionFilesRoundTrip()
        {
            var dataFile = new PatcherDataFile();
            dataFile.RemoteBaseAddress = "http://localhost/patch";
            // Spaces around a directory name are gone after loading, and the base address gains a
            // trailing slash.
            dataFile.Directories.Add(" sub ");
            var renamed = new PatcherFile();
            renamed.LocalFile = "sub/local.bin";
            renamed.RemoteFile = "sub/remote.bin";
            renamed.FileSize = 10;
            renamed.FileSizeCompressed = -1;
            renamed.LastModifiedTimeUtc = new DateTime(2021, 5, 6, 7, 8, 9, DateTimeKind.Utc).AddTicks(1234);
            dataFile.Files.Add(renamed);
            var stream = new MemoryStream();
            dataFile.Save(stream);

            var loaded = new PatcherDataFile();
            loaded.Load(new MemoryStream(stream.ToArray()));
            Assert.Equal("http://localhost/patch/", loaded.RemoteBaseAddress);
            Assert.Equal(new[] { "sub" }, loaded.Directories.Cast<string>());
            PatcherFile file = Assert.Single(loaded.Files.Cast<PatcherFile>());
            Assert.Equal(("sub/local.bin", "sub/remote.bin", 10L, -1L), (file.LocalFile, file.RemoteFile, file.FileSize, file.FileSizeCompressed));
            // Seconds and ticks are dropped, so 07:08:09 plus 1234 ticks is kept as 07:08:00. As
            // the next assert shows, this holds both in the loaded file and already in the object
            // that was saved.
            Assert.Equal(new DateTime(2021, 5, 6, 7, 8, 0), file.LastModifiedTimeUtc);
            Assert.Equal(renamed.LastModifiedTimeUtc, file.LastModifiedTimeUtc);

            var versionFile = new PatcherVersionFile();
            versionFile.DataFile.LocalFile = versionFile.DataFile.RemoteFile = PatcherDataFile.DefaultName;
            versionFile.DataFile.FileSize = 99;
            versionFile.DataFile.FileSizeCompressed = 40;
            stream = new MemoryStream();
            versionFile.Save(stream);
            var loadedVersion = new PatcherVersionFile();
            loadedVersion.Load(new MemoryStream(stream.ToArray()));
            Assert.Equal((PatcherDataFile.DefaultName, PatcherDataFile.DefaultName, 99L, 40L),
                (loadedVersion.DataFile.LocalFile, loadedVersion.DataFile.RemoteFile, loadedVersion.DataFile.FileSize, loadedVersion.DataFile.FileSizeCompressed));

            // Correct element and attribute names in another XML namespace still fail to load.
            // This holds for the data file and, with the version file's root name, for the version
            // file.
            string foreign = "<PatchList xmlns=\"urn:other\" BaseAddress=\"http://localhost/\" />";
            Assert.Throws<SerializationException>(() => new PatcherDataFile().Load(new MemoryStream(Encoding.UTF8.GetBytes(foreign))));
            foreign = foreign.Replace("PatchList", "PatchInfo");
            Assert.Throws<SerializationException>(() => new PatcherVersionFile().Load(new MemoryStream(Encoding.UTF8.GetBytes(foreign))));
        }

        [Fact]
        public void HashComputerIsSha512()
        {
            // The expected value is the SHA-512 digest of the ASCII bytes "abc".
            Assert.Equal("ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f",
                Convert.ToHexStringLower(HashComputer.Compute(new MemoryStream(Encoding.ASCII.GetBytes("abc")))));
        }

        [Fact]
        public void DefaultSavePathIsKeyedByFolderAndUrl()
        {
            Assert.Equal(PatcherDataFile.GetDefaultSavePath("folder", "http://localhost/"), PatcherDataFile.GetDefaultSavePath("folder", "http://localhost/"));
            // "a"+"bc" and "ab"+"c" join to the same text, so different paths here show that
            // folder and URL are not simply concatenated.
            Assert.NotEqual(PatcherDataFile.GetDefaultSavePath("a", "bc"), PatcherDataFile.GetDefaultSavePath("ab", "c"));
        }
    }
}
