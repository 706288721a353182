/*
 * Builds and applies patches from the command line. "make" walks a folder and lists every
 * subfolder and every file in a PatcherDataFile, leaving out the two patch files at its top, and
 * saves that list into the folder. It then saves a PatcherVersionFile that describes the saved
 * data file. "patch" hands a local folder and a base URL to a PatchManager, prints each event it
 * raises and then prints the final PatchResult. The data file must be written before the version
 * file is built, because the version entry is taken from the data file on disk.
 */
using System;
using System.IO;
using Patcher.Files;
using Patcher.Manager;

namespace PatchExample
{
    // A caller of the Patcher library: "make" writes patch.data and patch.version for a folder
    // that a static HTTP server serves; "patch" brings a local folder up to date from that server.
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Either command needs at least a folder and a base URL. Anything else falls through
            // to the usage text and exit code 2.
            if (args.Length >= 3 && args[0] == "make")
            {
                Make(Path.GetFullPath(args[1]), args[2]);
                return 0;
            }

            if (args.Length >= 3 && args[0] == "patch")
            {
                // Credentials are read only when both are given. With exactly four arguments the
                // fourth is ignored and the patch runs without a login.
                Console.WriteLine(Patch(args[1], args[2], args.Length >= 5 ? args[3] : null, args.Length >= 5 ? args[4] : null));
                return 0;
            }

            Console.Error.WriteLine("usage: PatchExample make <folder> <baseUrl>");
            Console.Error.WriteLine("       PatchExample patch <localFolder> <baseUrl> [username password]");
            return 2;
        }

        private static void Make(string folder, string baseUrl)
        {
            var dataFile = new PatcherDataFile();
            dataFile.RemoteBaseAddress = baseUrl;

            // Paths are stored relative to the root folder with forward slashes, so "a\b" under
            // the folder is listed as "a/b".
            foreach (string directory in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories))
                dataFile.Directories.Add(Relative(folder, directory));

            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                string name = Relative(folder, file);
                // Only the patch files at the top are skipped. A nested file with the same name
                // has a folder prefix such as "sub/" and is listed like any other.
                if (name != PatcherDataFile.DefaultName && name != PatcherVersionFile.DefaultName)
                {
                    var entry = new PatcherFile();
                    Describe(entry, file, name);
                    dataFile.Files.Add(entry);
                }
            }

            string dataFilePath = Path.Combine(folder, PatcherDataFile.DefaultName);
            dataFile.Save(dataFilePath);

            var versionFile = new PatcherVersionFile();
            // The data file is described only after Save, so its entry comes from the bytes just
            // written.
            Describe(versionFile.DataFile, dataFilePath, PatcherDataFile.DefaultName);
            versionFile.Save(Path.Combine(folder, PatcherVersionFile.DefaultName));
        }

        // The served file is what gets downloaded, so it is both the file and its compressed form.
        private static void Describe(PatcherFile entry, string path, string name)
        {
            entry.LocalFile = name;
            entry.RemoteFile = name;
            entry.SetFile(path);
            entry.SetCompressedFile(path);
        }

        private static string Relative(string folder, string path)
        {
            return Path.GetRelativePath(folder, path).Replace(Path.DirectorySeparatorChar, '/');
        }

        private static PatchResult Patch(string localFolder, string baseUrl, string username, string password)
        {
            var manager = new PatchManager();
            // Without a username, the manager's own credentials are left as they are.
            if (username != null)
            {
                manager.Username = username;
                manager.Password = password;
            }

            manager.CheckProgressChanged += (sender, e) =>
                Console.WriteLine("check {0}/{1} {2}", e.FilesChecked.Current, e.FilesChecked.Total, e.CurrentFile);
            manager.CheckCompleted += (sender, e) =>
                Console.WriteLine("check completed: {0} files, {1} bytes to download, {2} bytes on disk", e.FileCount, e.BytesToDownload, e.BytesOnDisk);
            manager.DownloadProgressChanged += (sender, e) =>
                Console.WriteLine("{0} {1}: file {2}/{3} bytes, patch {4}/{5} bytes, {6}/{7} files", e.ChangeType, e.CurrentFile,
                    e.BytesDownloadedInFile.Current, e.BytesDownloadedInFile.Total, e.BytesDownloadedInPatch.Current, e.BytesDownloadedInPatch.Total,
                    e.FilesPatched.Current, e.FilesPatched.Total);
            manager.FileRequestFailed += (sender, e) => Console.WriteLine("file request failed: {0}", e.Reason);
            manager.PatchDataLoadSucceeded += (sender, e) => Console.WriteLine("patch data loaded");
            manager.PatchDataLoadFailed += (sender, e) => Console.WriteLine("patch data load failed");
            manager.PatchSucceeded += (sender, e) => Console.WriteLine("patch succeeded");
            manager.PatchFailed += (sender, e) => Console.WriteLine("patch failed");

            // Patch returns only when the run is over, so the result printed by Main is final.
            return manager.Patch(localFolder, baseUrl);
        }
    }
}
