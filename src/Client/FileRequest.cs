/*
 * Downloads one file over HTTP or HTTPS to a local path, and skips the download when the local
 * copy already matches the expected size and write time, plus the SHA-512 hash in repair mode.
 * Callers set the local and remote locations, the expected metadata and optional credentials, then
 * call Request. A private runner holds the flags for that one call and runs the check, download,
 * verification and timestamp write in that order. Failures at each stage go through the
 * FileRequestFailed event, whose handler may ask for that stage to be retried. Progress is
 * reported after each buffer read through ProgressChanged.
 */
using System;
using System.IO;
using System.Net;

namespace Patcher.Client
{
    /// <summary>
    /// Handlers receive the failure reason and may set Retry on the args to ask for another attempt
    /// at the failing step.
    /// </summary>
    public delegate void FileRequestFailedEventHandler(object sender, FileRequestFailedEventArgs e);

    /// <summary>
    /// Holds the description of one file to fetch. Each Request call builds a separate
    /// RequestRunner with its own flags, so the same object can be requested again.
    /// </summary>
    public sealed class FileRequest
    {
        private object mContext;
        private long mFileSizeCompressed;
        private long mFileSize;
        private DateTime mLastModified;
        private string mLocalFile;
        private string mPassword;
        private string mRemoteFile;
        private bool mRepairMode;
        /// <summary>
        /// Expected SHA-512 digest of the local file; null makes every hash check pass.
        /// </summary>
        private byte[] mSha512;
        private string mUsername;

        /// <summary>
        /// Runs the setters so both credential fields start null, which leaves the request
        /// anonymous until both are set.
        /// </summary>
        public FileRequest()
        {
            Username = null;
            Password = null;
        }

        public event FileRequestFailedEventHandler FileRequestFailed;
        public event FileRequestProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// A missing file or a wrong length always requires a request. With a correct length, a
        /// write time that differs from LastModifiedTimeUtc also requires one, and in repair mode
        /// so does a hash mismatch. Because of short-circuiting, the hash is computed only once the
        /// timestamp already matches.
        /// </summary>
        public bool IsRequestNecessary()
        {
            if (IsFileLengthCorrect())
            {
                if (RepairMode)
                    return !IsFileTimestampCorrect() || !IsFileHashCorrect();
                else
                    return !IsFileTimestampCorrect();
            }
            else
                return true;
        }

        public FileRequestResult Request()
        {
            return Request(FileRequestFlags.None);
        }

        /// <summary>
        /// The flags apply to this call only and are not stored on the request.
        /// </summary>
        public FileRequestResult Request(FileRequestFlags requestFlags)
        {
            return new RequestRunner(this, requestFlags).Request();
        }

        /// <summary>
        /// Throws ArgumentException before touching LocalFile when the relative part is rooted or
        /// contains two dots anywhere, e.g. "a/../b".
        /// </summary>
        public void SetLocalFile(string basePath, string relativePath)
        {
            if (!IsSafeRelativePath(relativePath))
                throw new ArgumentException("Relative paths may not reference parent directories or (of course) be absolute.");

            LocalFile = Path.Combine(basePath, relativePath);
        }

        /// <summary>
        /// With an empty base, relativeAddress is stored as given, so it must itself be an absolute
        /// http or https URL, because the RemoteFile setter parses it as a Uri.
        /// </summary>
        public void SetRemoteFile(string baseAddress, string relativeAddress)
        {
            if (baseAddress.Length == 0)
            {
                RemoteFile = relativeAddress;
            }
            else
            {
                if (baseAddress[baseAddress.Length - 1] != '/')
                    baseAddress += '/';

                RemoteFile = UrlUtility.GetFullUrl(baseAddress, relativeAddress);
            }
        }

        /// <summary>
        /// Lists the reasons a handler may retry: credentials, permissions, disk space, and
        /// connection or DNS problems. Any other reason, such as FileNotFound, BadFileHash,
        /// InvalidCertificate or Unknown, makes RaiseFileRequestFailed report no retry even when
        /// the handler asked for one.
        /// </summary>
        public static bool CanRetryAfterFailure(FileRequestFailureReason failureReason)
        {
            switch (failureReason)
            {
                case FileRequestFailureReason.AuthorizationRequired:
                case FileRequestFailureReason.BadUsernameOrPassword:
                case FileRequestFailureReason.NoWritePermissions:
                case FileRequestFailureReason.ConnectionAttemptFailed:
                case FileRequestFailureReason.ConnectionLost:
                case FileRequestFailureReason.ConnectionTimedOut:
                case FileRequestFailureReason.DnsLookupFailed:
                case FileRequestFailureReason.OutOfDiskSpace:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Rejects any rooted path and any path containing "..", so Path.Combine in SetLocalFile
        /// stays under the base directory.
        /// </summary>
        public static bool IsSafeRelativePath(string relativePath)
        {
            return !Path.IsPathRooted(relativePath) && relativePath.IndexOf("..") == -1;
        }

        /// <summary>
        /// new Uri throws for a malformed or relative string. Uri.Scheme comes back lowercase, so
        /// an upper-case "HTTPS" scheme also passes.
        /// </summary>
        public static bool IsSafeRemoteUrl(string remoteUrl)
        {
            var remoteUri = new Uri(remoteUrl);
            return remoteUri.Scheme == "http" || remoteUri.Scheme == "https";
        }

        private FileInfo GetFileInfo()
        {
            return new FileInfo(LocalFile);
        }

        /// <summary>
        /// A FileSize of -1 means only existence is checked, not length.
        /// </summary>
        private bool IsFileLengthCorrect()
        {
            FileInfo localFileInfo = GetFileInfo();
            return localFileInfo.Exists && (FileSize == -1 || localFileInfo.Length == FileSize);
        }

        /// <summary>
        /// Reads and hashes the whole local file, unless no expected digest is set.
        /// </summary>
        private bool IsFileHashCorrect()
        {
            return Sha512 == null || Utility.CompareArray(HashComputer.Compute(LocalFile), Sha512);
        }

        private bool IsFileTimestampCorrect()
        {
            // Compares exact UTC write times; after a verified download the runner sets this
            // value, so the next check passes.
            return GetFileInfo().LastWriteTimeUtc == LastModifiedTimeUtc;
        }

        /// <summary>
        /// Returns whether the failing step should be tried again. That happens only when a handler
        /// is attached, it set Retry, and the reason is retryable. With no handler, every failure
        /// ends the request.
        /// </summary>
        private bool RaiseFileRequestFailed(FileRequestFailureReason reason)
        {
            if (FileRequestFailed != null)
            {
                var e = new FileRequestFailedEventArgs(reason);
                FileRequestFailed(this, e);
                return e.Retry && CanRetryAfterFailure(reason);
            }
            else
                return false;
        }

        /// <summary>
        /// bytesAvailable is -1 when the server sent no length; the event args accept that value.
        /// </summary>
        private void RaiseProgressChanged(long bytesRead, long bytesAvailable)
        {
            if (ProgressChanged != null)
                ProgressChanged(this, new FileRequestProgressChangedEventArgs(bytesRead, bytesAvailable));
        }

        public object Context
        {
            get { return mContext; }
            set { mContext = value; }
        }

        public long FileSize
        {
            get { return mFileSize; }
            set { mFileSize = value; }
        }

        public long FileSizeCompressed
        {
            get { return mFileSizeCompressed; }
            set { mFileSizeCompressed = value; }
        }

        /// <summary>
        /// Credentials are sent only when Username is non-empty and Password is not null. An empty
        /// password still counts as given.
        /// </summary>
        public bool IsAnonymous
        {
            get { return string.IsNullOrEmpty(Username) || Password == null; }
        }

        public DateTime LastModifiedTimeUtc
        {
            get { return mLastModified; }
            set { mLastModified = value; }
        }

        public string LocalFile
        {
            get { return mLocalFile; }
            set { mLocalFile = value; }
        }

        public string Password
        {
            get { return mPassword; }
            // Trimmed on assignment, so surrounding whitespace never reaches the server.
            set { mPassword = value != null ? value.Trim() : null; }
        }

        public string RemoteFile
        {
            get { return mRemoteFile; }
            // Parses the value on every assignment: malformed or relative strings throw, and any
            // scheme other than http and https is rejected.
            set {
                var requestUri = new Uri(value);

                if (requestUri.Scheme != "http" && requestUri.Scheme != "https")
                    throw new ArgumentException("Remote requests must be through HTTP or HTTPS.");

                mRemoteFile = value;
            }
        }

        public bool RepairMode
        {
            get { return mRepairMode; }
            set { mRepairMode = value; }
        }

        public byte[] Sha512
        {
            get { return mSha512; }
            set { mSha512 = value; }
        }

        public string Username
        {
            get { return mUsername; }
            set { mUsername = value != null ? value.Trim() : null; }
        }

        /// <summary>
        /// Carries out one Request call, pairing the request data with the flags chosen for it.
        /// </summary>
        private sealed class RequestRunner
        {
            private FileRequest mRequestData;
            private FileRequestFlags mRequestFlags;

            public RequestRunner(FileRequest requestData, FileRequestFlags requestFlags)
            {
                mRequestData = requestData;
                mRequestFlags = requestFlags;
            }

            /// <summary>
            /// Checks whether a download is needed, validates the URL, gets the response with
            /// retries, ensures the folder exists, streams the body into the file, verifies the
            /// hash and finally sets the write time. Each failure raises FileRequestFailed and
            /// returns Error unless a retry is granted.
            /// </summary>
            public FileRequestResult Request()
            {
                // Created before the download; setting LastWriteTimeUtc on it later still changes
                // the file at this path.
                var localFileInfo = new FileInfo(RequestData.LocalFile);

                if (AlwaysRetrieve || RequestData.IsRequestNecessary()) // else skip request for efficiency
                {
                    //
                    // Create a client request out of the object data
                    //
                    HttpWebRequest clientRequest;
                    HttpWebResponse clientResponse = null;

                    // A non-http(s) address is reported as InvalidRequest, a reason that is never
                    // retryable.
                    if (!IsSafeRemoteUrl(RequestData.RemoteFile))
                    {
                        RequestData.RaiseFileRequestFailed(FileRequestFailureReason.InvalidRequest);
                        return FileRequestResult.Error;
                    }

                    while (true) // post 'while' for retries
                    {
                        // Built fresh from RequestData on each pass, so a handler that changes
                        // Username or Password on the sender affects the next attempt.
                        clientRequest = (HttpWebRequest)HttpWebRequest.Create(RequestData.RemoteFile);
                        if (!RequestData.IsAnonymous)
                            clientRequest.Credentials = new NetworkCredential(RequestData.Username, RequestData.Password); 

                        //
                        // Get a response from the server (will throw a web exception for '404', etc.)
                        //
                        try
                        {
                            clientResponse = (HttpWebResponse)clientRequest.GetResponse();
                            break;
                        }
                        catch (WebException webException)
                        {
                            // The reason is computed before the response is closed, because
                            // protocol errors read their status code from it.
                            FileRequestFailureReason reason = TranslateWebException(webException);

                            // Closing the error response frees its connection before the next
                            // retry or the return.
                            var failedResponse = webException.Response;
                            if (failedResponse != null)
                                failedResponse.Close();

                            // Without a granted retry the method gives up; otherwise the loop goes
                            // round again.
                            if (!RequestData.RaiseFileRequestFailed(reason))
                                return FileRequestResult.Error;
                        }
                    }

                    FileStream fileStream;

                    //
                    // Check that the destination directory structure exists; create it otherwise.
                    //
                    string localDirectoryPath = Path.GetDirectoryName(RequestData.LocalFile);
                    // clientResponse is not yet inside a using block here, so it is closed by hand
                    // on this exit.
                    if (!TryCreateDirectory(localDirectoryPath))
                    {
                        clientResponse.Close();
                        return FileRequestResult.Error;
                    }

                    using (clientResponse)
                    {
                        // ContentLength is -1 when the server gives none, and that value is passed
                        // on to the progress events.
                        long fileSize = clientResponse.ContentLength;
                        if (!TryCreateFile(RequestData.LocalFile, out fileStream))
                            return FileRequestResult.Error;

                        using (fileStream)
                        using (Stream responseStream = clientResponse.GetResponseStream())
                        {
                            CopyStream(responseStream, fileStream, fileSize);

                            // The file was opened with OpenOrCreate: cut off what is left of a longer old copy.
                            fileStream.SetLength(fileStream.Position);
                        }
                    } // using (clientResponse)

                    // Runs after the file is closed, so the hash reads the complete contents. The
                    // check is skipped with SkipVerification and passes when no digest is
                    // expected.
                    if (!SkipVerification && !RequestData.IsFileHashCorrect())
                    {
                        RequestData.RaiseFileRequestFailed(FileRequestFailureReason.BadFileHash);
                        return FileRequestResult.Error;
                    }

                    // Written only after verification, so a failed download never gets the write
                    // time that IsRequestNecessary compares against.
                    if (!DontWriteTimestamp)
                        localFileInfo.LastWriteTimeUtc = RequestData.LastModifiedTimeUtc;

                    return FileRequestResult.Updated;

                } // AlwaysRetrieve || RequestData.IsRequestNecessary()
                else
                    return FileRequestResult.NoUpdateNeeded;
            }

            /// <summary>
            /// Copies until Read returns 0 and reports progress after every chunk, including a
            /// final zero-byte pass that repeats the full count. For example, a 150000-byte body
            /// with a 65536-byte buffer can report 65536, 131072, 150000, 150000, since Read may
            /// also return fewer bytes.
            /// </summary>
            private void CopyStream(Stream inStream, Stream outStream, long bytesAvailable)
            {
                byte[] inBuffer = new byte[WebReadBufferSize];

                int bytesDownloaded = 0;
                int bytesRead;

                do
                {
                    //
                    // Read in a chunk of data from the server
                    //
                    bytesRead = inStream.Read(inBuffer, 0, inBuffer.Length);
                    bytesDownloaded += bytesRead;

                    //
                    // Write it out to the file
                    //
                    outStream.Write(inBuffer, 0, bytesRead);

                    RequestData.RaiseProgressChanged(bytesDownloaded, bytesAvailable);
                }
                while (bytesRead > 0);
            }

            /// <summary>
            /// True when any bit of flag is set in the flags given to this run.
            /// </summary>
            private bool IsRequestFlagSet(FileRequestFlags flag)
            {
                return (mRequestFlags & flag) != 0;
            }

            /// <summary>
            /// Maps transport-level statuses to failure reasons. Protocol errors are split further
            /// by HTTP status code, and any unlisted status becomes Unknown.
            /// </summary>
            private static FileRequestFailureReason TranslateWebException(WebException exception)
            {
                switch (exception.Status)
                {
                    case WebExceptionStatus.ProtocolError:
                        var res = (HttpWebResponse)exception.Response;
                        return TranslateWebProtocolError(res.StatusCode);
                    case WebExceptionStatus.ConnectFailure:
                        return FileRequestFailureReason.ConnectionAttemptFailed;
                    case WebExceptionStatus.ConnectionClosed:
                        return FileRequestFailureReason.ConnectionLost;
                    case WebExceptionStatus.NameResolutionFailure:
                        return FileRequestFailureReason.DnsLookupFailed;
                    case WebExceptionStatus.Timeout:
                        return FileRequestFailureReason.ConnectionTimedOut;
                    case WebExceptionStatus.TrustFailure: // SSL stuff
                        return FileRequestFailureReason.InvalidCertificate;
                    case WebExceptionStatus.ReceiveFailure:
                    case WebExceptionStatus.SendFailure:
                    case WebExceptionStatus.PipelineFailure:
                    case WebExceptionStatus.RequestCanceled:
                    default:
                        return FileRequestFailureReason.Unknown;
                }
            }

            /// <summary>
            /// 403 maps to BadUsernameOrPassword and 401 to AuthorizationRequired, both retryable
            /// after credentials change. 404 maps to FileNotFound, which is not retryable.
            /// </summary>
            private static FileRequestFailureReason TranslateWebProtocolError(HttpStatusCode statusCode)
            {
                switch (statusCode)
                {
                    case HttpStatusCode.Forbidden:
                        return FileRequestFailureReason.BadUsernameOrPassword;
                    case HttpStatusCode.NotFound:
                        return FileRequestFailureReason.FileNotFound;
                    case HttpStatusCode.Unauthorized:
                        return FileRequestFailureReason.AuthorizationRequired;
                    default:
                        return FileRequestFailureReason.Unknown;
                }
            }

            /// <summary>
            /// Creates the whole folder path when it is missing. Both I/O and access errors are
            /// reported as NoWritePermissions and retried for as long as the handler asks; the
            /// method returns false only when a retry is refused.
            /// </summary>
            private bool TryCreateDirectory(string directory)
            {
                if (!Directory.Exists(directory))
                {
                    while (true)
                    {
                        try
                        {
                            Directory.CreateDirectory(directory);
                        }
                        catch (IOException)
                        {
                            if (RequestData.RaiseFileRequestFailed(FileRequestFailureReason.NoWritePermissions))
                                continue;
                            else
                                return false;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            if (RequestData.RaiseFileRequestFailed(FileRequestFailureReason.NoWritePermissions))
                                continue;
                            else
                                return false;
                        }
                        break; // if we haven't been asked to retry, break the loop.
                    }
                }

                return true;
            }

            /// <summary>
            /// Opens with OpenOrCreate and shared read/write, so an existing copy is overwritten in
            /// place. Any exception counts as NoWritePermissions and is retried for as long as the
            /// handler grants it.
            /// </summary>
            private bool TryCreateFile(string filename, out FileStream fileStream)
            {
                while (true) // post-while...
                {
                    try
                    {
                        fileStream = File.Open(RequestData.LocalFile,
                                               FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                        if (fileStream != null)
                            return true;

                        fileStream = null;
                        return false;
                    }
                    catch (Exception)
                    {
                        if (!RequestData.RaiseFileRequestFailed(FileRequestFailureReason.NoWritePermissions))
                        {
                            fileStream = null;
                            return false;
                        }
                    }
                } // post-while... used for the sake of retries
            }

            public bool AlwaysRetrieve
            {
                get { return IsRequestFlagSet(FileRequestFlags.AlwaysRetrieve); }
            }

            public bool DontWriteTimestamp
            {
                get { return IsRequestFlagSet(FileRequestFlags.DontWriteTimestamp); }
            }

            public FileRequest RequestData
            {
                get { return mRequestData; }
            }

            public bool SkipVerification
            {
                get { return IsRequestFlagSet(FileRequestFlags.SkipVerification); }
            }

            /// <summary>
            /// 64 &lt;&lt; 10 is 65536 bytes per read.
            /// </summary>
            private static int WebReadBufferSize
            {
                get { return 64 << 10; }
            }
        }
    }
}
