/*
 * Defines why a file request failed and the event data a FileRequestFailed handler uses to answer
 * whether to retry. Retry starts false, and a retry happens only when the reason also allows it.
 */
namespace Patcher.Client
{
    public enum FileRequestFailureReason
    {
        AuthorizationRequired,
        BadFileLengthCompressed,
        BadFileLength,
        BadFileHash,
        BadUsernameOrPassword,
        CorruptFile,
        FileNotFound,
        NoWritePermissions,
        ConnectionAttemptFailed,
        ConnectionLost,
        ConnectionTimedOut,
        DnsLookupFailed,
        InvalidCertificate,
        InvalidRequest,
        OutOfDiskSpace,
        Unknown,
    }

    public sealed class FileRequestFailedEventArgs
    {
        private FileRequestFailureReason mReason;
        private bool mRetry;

        public FileRequestFailedEventArgs(FileRequestFailureReason reason)
        {
            mReason = reason;
            mRetry = false;
        }

        public FileRequestFailureReason Reason
        {
            get { return mReason; }
        }

        /// <summary>
        /// Lets a handler see beforehand whether setting Retry can have any effect for this reason.
        /// </summary>
        public bool CanRetry
        {
            get { return FileRequest.CanRetryAfterFailure(Reason); }
        }

        public bool Retry
        {
            get { return mRetry; }
            set { mRetry = value; }
        }
    }
}
