/*
 * Carries the totals found by the check phase to CheckCompleted handlers, and lets a handler stop
 * the pass by setting Cancel, which the runner reads after the handlers return.
 */
using System;

namespace Patcher.Manager
{
	public class PatchCheckCompletedEventArgs : EventArgs
	{
		public PatchCheckCompletedEventArgs( long bytesToDownload, long bytesOnDisk, int fileCount )
		{
			mBytesToDownload = bytesToDownload;
			// The runner passes the summed uncompressed file sizes here.
			mBytesOnDisk = bytesOnDisk;
			mFileCount = fileCount;
		}

		public long BytesToDownload
		{
			get
			{
				return mBytesToDownload;
			}
			set
			{
				mBytesToDownload = value;
			}
		}

		public long BytesOnDisk
		{
			get
			{
				return mBytesOnDisk;
			}
			set
			{
				mBytesOnDisk = value;
			}
		}

		public bool Cancel
		{
			get
			{
				return mCancel;
			}
			set
			{
				mCancel = value;
			}
		}

		public int FileCount
		{
			get
			{
				return mFileCount;
			}
			set
			{
				mFileCount = value;
			}
		}

		// Variables
		private long mBytesToDownload;
		private long mBytesOnDisk;
		private bool mCancel;
		private int mFileCount;
	}
}
