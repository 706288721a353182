/*
 * Describes one patched file: its local and remote relative names, uncompressed and compressed
 * sizes, last write time and an optional SHA-512 hash. Load reads these from the children of an
 * XML entry and Save writes them back, using a single File element when both names match. SetFile
 * and SetCompressedFile take the values from files on disk instead.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using Patcher.Client;

namespace Patcher.Files
{
	public sealed class PatcherFile
	{
		public PatcherFile()
		{
		}

		public void Load( XmlNode node )
		{
			try
			{
				// A lone File element sets both names; otherwise LocalFile and RemoteFile must
				// both be present.
				if ( node[ "File" ] != null )
				{
					this.LocalFile = node[ "File" ].InnerText;
					this.RemoteFile = node[ "File" ].InnerText;
				}
				else
				{
					this.LocalFile = Utility.NullCheck( node[ "LocalFile" ] ).InnerText;
					this.RemoteFile = Utility.NullCheck( node[ "RemoteFile" ] ).InnerText;
				}

				XmlNode fileSize = Utility.NullCheck( node[ "FileSize" ] );

				this.FileSize = long.Parse( fileSize.InnerText, CultureInfo.InvariantCulture );
				// -1 marks a missing compressed size, and Save leaves the attribute out in that
				// case.
				this.FileSizeCompressed = ( fileSize.Attributes[ "Compressed" ] != null ) ? long.Parse( fileSize.Attributes[ "Compressed" ].Value, CultureInfo.InvariantCulture ) : -1;

				// Parsed with the invariant culture to match the "g" text Save writes.
				this.LastModifiedTimeUtc = DateTime.Parse( Utility.NullCheck( node[ "LastModified" ] ).InnerText, CultureInfo.InvariantCulture );

				// The SHA-512 is optional; without it the downloaded file is not verified.
				this.ExpectedHash = ( node[ "Sha512" ] != null ) ? Convert.FromBase64String( node[ "Sha512" ].InnerText ) : null;
			}
			catch ( FormatException e )
			{
				// Bad numbers, dates or base64 become SerializationException; missing elements
				// already throw one through NullCheck.
				throw new SerializationException( "Parse error loading patcher file entry.", e );
			}
			catch ( XmlException e )
			{
				throw new SerializationException( "Error loading patcher file entry.", e );
			}

			// The file names have to be safe
			if ( !FileRequest.IsSafeRelativePath( this.LocalFile ) )
				throw new SerializationException( "Unsafe path. Refusing to load." );
		}

		public void Save( XmlTextWriter writer )
		{
			if ( this.LocalFile == this.RemoteFile )
			{
				writer.WriteElementString( "File", this.LocalFile );
			}
			else
			{
				writer.WriteElementString( "LocalFile", this.LocalFile );
				writer.WriteElementString( "RemoteFile", this.RemoteFile );
			}

			writer.WriteStartElement( "FileSize" );

			if ( this.FileSizeCompressed != -1 )
				writer.WriteAttributeString( "Compressed", this.FileSizeCompressed.ToString( CultureInfo.InvariantCulture ) );

			writer.WriteString( this.FileSize.ToString( CultureInfo.InvariantCulture ) );
			writer.WriteEndElement( );

			// With the invariant culture, "g" writes the date and hours and minutes with no
			// seconds field.
			writer.WriteElementString( "LastModified", this.LastModifiedTimeUtc.ToString( "g", CultureInfo.InvariantCulture ) );

			if ( this.ExpectedHash != null )
				writer.WriteElementString( "Sha512", Convert.ToBase64String( this.ExpectedHash ) );
		}

		public void SetCompressedFile( string filename )
		{
			FileInfo info = new FileInfo( filename );
			// Stores only the length; the caller decides which file is the compressed one.
			this.FileSizeCompressed = info.Length;
		}

		public void SetFile( string filename )
		{
			FileInfo info = new FileInfo( filename );
			this.LastModifiedTimeUtc = info.LastWriteTimeUtc;
			this.FileSize = info.Length;
			// Reads the whole file a second time to compute the 64-byte digest.
			this.ExpectedHash = HashComputer.Compute( filename );
		}

		public byte[] ExpectedHash
		{
			get
			{
				return mExpectedHash;
			}
			set
			{
				mExpectedHash = value;
			}
		}

		public long FileSizeCompressed
		{
			get
			{
				return mFileSizeCompressed;
			}
			set
			{
				mFileSizeCompressed = value;
			}
		}

		public long FileSize
		{
			get
			{
				return mFileSize;
			}
			set
			{
				mFileSize = value;
			}
		}

		public DateTime LastModifiedTimeUtc
		{
			get
			{
				return mLastModifiedTimeUtc;
			}
			set
			{
				// Drops everything below the minute, so 12:34:56.789 is stored as 12:34:00 and the
				// "g" round trip compares equal.
				mLastModifiedTimeUtc = value.Subtract( new TimeSpan( value.Ticks % TimeSpan.TicksPerMinute ) );
			}
		}

		public string LocalFile
		{
			get
			{
				return mLocalFile;
			}
			set
			{
				mLocalFile = value;
			}
		}

		public string RemoteFile
		{
			get
			{
				return mRemoteFile;
			}
			set
			{
				mRemoteFile = value;
			}
		}

		// Variables
		private DateTime mLastModifiedTimeUtc;
		private string mLocalFile;
		private string mRemoteFile;
		private byte[] mExpectedHash;
		private long mFileSize;
		/// <summary>
		/// There is no initializer, so a new PatcherFile holds 0 here, not -1, until Load or
		/// SetCompressedFile sets it, and Save then writes Compressed="0".
		/// </summary>
		private long mFileSizeCompressed;
	}
}
