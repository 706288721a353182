/*
 * Keeps directory names as trimmed strings in the order added, refuses null, allows duplicates,
 * and enumerates them as plain objects.
 */
using System;
using System.Collections;

namespace Patcher.Files
{
	public sealed class PatcherDataFileDirectoryCollection : IEnumerable
	{
		public PatcherDataFileDirectoryCollection()
		{
			mDirectories = new ArrayList( );
		}

		public void Add( string directory )
		{
			if ( directory == null )
				throw new ArgumentNullException( "directory" );

			// Trimming stores "  a/b " as "a/b".
			mDirectories.Add( directory.Trim( ) );
		}

		public void Clear()
		{
			mDirectories.Clear( );
		}

		public IEnumerator GetEnumerator()
		{
			return mDirectories.GetEnumerator( );
		}

		public int DirectoryCount
		{
			get
			{
				return mDirectories.Count;
			}
		}

		// Variables
		private ArrayList mDirectories;
	}
}
