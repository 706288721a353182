/*
 * Keeps PatcherFile entries in the order added, refusing null but allowing the same entry twice;
 * enumeration yields objects that callers cast back to PatcherFile.
 */
using System;
using System.Collections;

namespace Patcher.Files
{
	public sealed class PatcherDataFileFileCollection : IEnumerable
	{
		public PatcherDataFileFileCollection()
		{
			mFiles = new ArrayList( );
		}

		public void Add( PatcherFile file )
		{
			if ( file == null )
				throw new ArgumentNullException( "file" );

			mFiles.Add( file );
		}

		public void Clear()
		{
			mFiles.Clear( );
		}

		public IEnumerator GetEnumerator()
		{
			return mFiles.GetEnumerator( );
		}

		public int FileCount
		{
			get
			{
				return mFiles.Count;
			}
		}

		// Variables
		private ArrayList mFiles;
	}
}
