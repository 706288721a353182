/*
 * Carries byte counts for download progress events; a total of -1 stands for an unknown length,
 * and negative downloaded counts are rejected.
 */
using System;

namespace Patcher.Client
{
    public delegate void FileRequestProgressChangedEventHandler(object sender, FileRequestProgressChangedEventArgs e);

    public sealed class FileRequestProgressChangedEventArgs : EventArgs
    {
        private long mBytesDownloaded;
        private long mBytesTotal;

        public FileRequestProgressChangedEventArgs(long bytesDownloaded, long bytesTotal)
        {
            if (bytesTotal < -1)
                throw new ArgumentOutOfRangeException("bytesTotal");

            if (bytesDownloaded < 0)
                throw new ArgumentOutOfRangeException("bytesDownloaded");

            mBytesDownloaded = bytesDownloaded;
            mBytesTotal = bytesTotal;
        }

        public long BytesDownloaded
        {
            get { return mBytesDownloaded; }
        }

        public long BytesTotal
        {
            get { return mBytesTotal; }
        }

        public float PercentComplete
        {
            get
            {
                // An unknown or zero total yields 0. Otherwise, for example, 32768 of 131072 bytes
                // gives 25.0.
                if (BytesTotal <= 0)
                    return 0.0f;
                else
                    return (float)((double)BytesDownloaded / BytesTotal * 100.0);
            }
        }
    }
}
