/*
 * Bundles the download counters for DownloadProgressChanged handlers: bytes of the current file,
 * compressed and uncompressed bytes of the whole patch, files done, the current file name and the
 * reason the event fired. Each PatchProgress is a struct copy, so every event keeps the values of
 * the moment it was raised.
 */
using System;

namespace Patcher.Manager
{
	public class PatchDownloadProgressChangedEventArgs : EventArgs
	{
		public PatchDownloadProgressChangedEventArgs( PatchProgress bytesDownloadedInFile, PatchProgress bytesDownloadedInPatch, PatchProgress bytesDecompressedInPatch, PatchProgress filesPatched, string currentFile, PatchDownloadProgressChangeType changeType )
		{
			// A null name is refused; the runner starts with an empty string so that early events
			// pass this check.
			if ( currentFile == null )
				throw new ArgumentNullException( "currentFile" );

			mBytesDownloadedInFile = bytesDownloadedInFile;
			mBytesDownloadedInPatch = bytesDownloadedInPatch;
			mBytesDecompressedInPatch = bytesDecompressedInPatch;
			mFilesPatched = filesPatched;

			mChangeType = changeType;
			mCurrentFile = currentFile;
		}

		public PatchProgress BytesDownloadedInFile
		{
			get
			{
				return mBytesDownloadedInFile;
			}
		}

		public PatchProgress BytesDownloadedInPatch
		{
			get
			{
				return mBytesDownloadedInPatch;
			}
		}

		public PatchProgress BytesDecompressedInPatch
		{
			get
			{
				return mBytesDecompressedInPatch;
			}
		}

		public PatchDownloadProgressChangeType ChangeType
		{
			get
			{
				return mChangeType;
			}
		}

		public string CurrentFile
		{
			get
			{
				return mCurrentFile;
			}
		}

		public PatchProgress FilesPatched
		{
			get
			{
				return mFilesPatched;
			}
		}

		// Variables
		private PatchProgress mBytesDownloadedInFile;
		private PatchProgress mBytesDownloadedInPatch;
		private PatchProgress mBytesDecompressedInPatch;
		private string mCurrentFile;
		private PatchProgress mFilesPatched;
		private PatchDownloadProgressChangeType mChangeType;
	}
}
