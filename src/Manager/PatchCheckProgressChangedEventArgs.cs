/*
 * Reports one step of the check phase. PatchProgress is a struct, so the stored counter is a copy,
 * and later changes by the runner do not show through an event already raised.
 */
using System;

namespace Patcher.Manager
{
	public class PatchCheckProgressChangedEventArgs : EventArgs
	{
		public PatchCheckProgressChangedEventArgs( PatchProgress filesChecked, string currentFile )
		{
			if ( currentFile == null )
				throw new ArgumentNullException( "currentFile" );

			mCurrentFile = currentFile;
			mFilesChecked = filesChecked;
		}

		public string CurrentFile
		{
			get
			{
				return mCurrentFile;
			}
		}

		public PatchProgress FilesChecked
		{
			get
			{
				return mFilesChecked;
			}
		}

		// Variables
		private string mCurrentFile;
		private PatchProgress mFilesChecked;
	}
}
