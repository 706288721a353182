/*
 * Runs a small HTTP file server for the tests. The constructor picks a free loopback port, starts
 * the listener and leaves Serve answering requests on a background task until Dispose closes the
 * listener. Add writes a file under Root and returns its PatcherFile description, and Publish
 * writes the data file and the version file from such descriptions, so files are added before they
 * are published. Requests is a concurrent queue because Serve fills it while the tests read and
 * clear it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Patcher.Files;

namespace Patcher.Tests
{
    // Static HTTP server on 127.0.0.1 for the tests: serves a temporary folder, logs each request's
    // path, and demands Basic auth while Login ("user:password") is set.
    public sealed class PatchServer : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();

        public PatchServer()
        {
            // Binding to port 0 lets the system choose a free port. The probe is stopped so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            mListener.Prefixes.Add(Url);
            mListener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// Each server gets its own temporary folder, which Dispose deletes.
        /// </summary>
        public string Root { get; } = Directory.CreateTempSubdirectory().FullName;
        public string Url { get; }
        public string Login { get; set; }
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public PatcherFile Add(string name, byte[] content)
        {
            string path = Path.Combine(Root, name);
            // Names may contain subfolders, as in "sub/nested.bin", so the parent folder is
            // created first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return Describe(new PatcherFile(), name);
        }

        // Writes patch.data listing the files and their folders, then patch.version pointing at it.
        public void Publish(params PatcherFile[] files)
        {
            var dataFile = new PatcherDataFile();
            dataFile.RemoteBaseAddress = Url;
            // Top-level files give an empty directory name and are skipped, and a folder shared by
            // several files is listed once.
            foreach (string directory in files.Select(f => Path.GetDirectoryName(f.LocalFile)).Where(d => d.Length > 0).Distinct())
                dataFile.Directories.Add(directory);
            foreach (PatcherFile file in files)
                dataFile.Files.Add(file);
            dataFile.Save(Path.Combine(Root, PatcherDataFile.DefaultName));

            var versionFile = new PatcherVersionFile();
            // The data file entry is described from the file just saved, so this step must follow
            // Save.
            Describe(versionFile.DataFile, PatcherDataFile.DefaultName);
            versionFile.Save(Path.Combine(Root, PatcherVersionFile.DefaultName));
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContextAsync throw, which ends the Serve
            // loop.
            mListener.Close();
            Directory.Delete(Root, true);
        }

        private PatcherFile Describe(PatcherFile file, string name)
        {
            file.LocalFile = file.RemoteFile = name;
            file.SetFile(Path.Combine(Root, name));
            file.SetCompressedFile(Path.Combine(Root, name));
            return file;
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await mListener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // closed
                }

                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                // The leading slash is trimmed because Path.Combine would otherwise ignore Root
                // when given a rooted second path.
                string file = Path.Combine(Root, path.TrimStart('/'));
                // Login is read once, so the check below uses a single value even if a test
                // changes it meanwhile.
                string login = Login;
                // Every request is logged, including those later answered with 401 or 404.
                Requests.Enqueue(path);

                HttpListenerResponse response = context.Response;
                // The header must equal "Basic " followed by the Base64 of the UTF-8 bytes of
                // Login. Any other value, or no header, gets a 401 challenge.
                if (login != null && context.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login)))
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"patch\"");
                }
                else if (File.Exists(file))
                {
                    byte[] content = File.ReadAllBytes(file);
                    response.ContentLength64 = content.Length;
                    response.OutputStream.Write(content, 0, content.Length);
                }
                else
                    response.StatusCode = 404;

                // Close sends the response: the 401 challenge, the 404, or the file bytes set
                // above.
                response.Close();
            }
        }
    }
}
