/*
 * Holds the patch list for a release: a remote base address, relative directories to create and
 * one entry per file, stored as an XML document in the patcher namespace. Load reads and checks
 * the header, clears the current lists, then validates each Directory and hands each File element
 * to a PatcherFile. Save writes the same shape back, so a saved document loads again.
 * GetDefaultSavePath gives each pair of local directory and patch URL its own cache file name.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Patcher.Client;

namespace Patcher.Files
{
	public sealed class PatcherDataFile
	{
		public PatcherDataFile()
		{
			mDirectories = new PatcherDataFileDirectoryCollection( );
			mFiles = new PatcherDataFileFileCollection( );
		}

		/// <summary>
		/// The pair is joined with eight volume-separator characters and hashed as UTF-8 with
		/// SHA-1, and the first 16 of the 20 hash bytes become a GUID string used as the file name,
		/// so the same pair always maps to the same cache file.
		/// </summary>
		public static string GetDefaultSavePath( string localDirectory, string patchBaseUrl )
		{
			// Get paths
			string cacheDir = Environment.GetFolderPath( Environment.SpecialFolder.InternetCache );
			string companyDir = Path.Combine( cacheDir, "Fentetra Studios" );
			string productDir = Path.Combine( companyDir, "Patcher Client" );
			string patchesDir = Path.Combine( productDir, "Patches" );

			string saveName = localDirectory + new string( Path.VolumeSeparatorChar, 8 ) + patchBaseUrl;
			byte[] patchBytes = Encoding.UTF8.GetBytes( saveName );
			byte[] patchHash = new SHA1Managed( ).ComputeHash( patchBytes );

			byte[] patchHashGuid = new byte[ 16 ];
			Array.Copy( patchHash, patchHashGuid, 16 );

			// "D" gives the hyphenated 36-character form; the invariant culture keeps the name
			// independent of the user's locale.
			string fileKey = new Guid( patchHashGuid ).ToString( "D", CultureInfo.InvariantCulture );
			return Path.Combine( patchesDir, fileKey );
		}

		public void Clear()
		{
			this.Directories.Clear( );
			this.Files.Clear( );
		}

		public void Load( string filename )
		{
			// FileShare.ReadWrite lets the file open even while another handle has it open for
			// writing.
			using ( FileStream inStream = File.Open( filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
				this.Load( inStream );
		}

		public void Load( Stream inStream )
		{
			XmlDocument xml;
			XmlNode root;

			try
			{
				xml = new XmlDocument( );
				// With no resolver, DTDs and external entities referenced by the document are not
				// fetched.
				xml.XmlResolver = null;
				xml.Load( new StreamReader( inStream, Encoding.UTF8 ) );

				root = Utility.NullCheck( xml[ "PatchList", PatcherOptions.PatcherNamespace ] );
				// NullCheck turns a missing root or BaseAddress into a SerializationException, and
				// an empty BaseAddress makes the setter throw ArgumentException, which the second
				// catch wraps.
				this.RemoteBaseAddress = Utility.NullCheck( root.Attributes[ "BaseAddress" ] ).InnerText;
			}
			catch ( XmlException e )
			{
				throw new SerializationException( "Error loading patcher data file.", e );
			}
			catch ( ArgumentException e )
			{
				throw new SerializationException( "Error loading patcher data file.", e );
			}

			// The remote base address must be "safe"
			if ( !FileRequest.IsSafeRemoteUrl( this.RemoteBaseAddress ) )
				throw new SerializationException( "Remote base URL is unsafe." );

			// Blank out our current data
			this.Clear( );

			// Load all entries
			foreach ( XmlNode node in root.ChildNodes )
			{
				// Elements with other names, and comment nodes, are skipped.
				if ( node.Name == "File" )
				{
					// Load a file
					PatcherFile file = new PatcherFile( );
					// A bad entry throws SerializationException; entries added before it stay in
					// the lists, because Clear ran before the loop.
					file.Load( node );
					this.Files.Add( file );
				}
				else if ( node.Name == "Directory" )
				{
					// Load a directory
					string directory = node.InnerText.Trim( );

					// The directory names have to be safe
					if ( !FileRequest.IsSafeRelativePath( directory ) )
						throw new SerializationException( "Unsafe path. Refusing to load." );

					// Add trims again and keeps duplicates.
					this.Directories.Add( directory );
				}
			}
		}

		public void Save( string filename )
		{
			using ( Stream outStream = File.Create( filename ) )
				this.Save( outStream );
		}

		public void Save( Stream outStream )
		{
			// Create writer
			XmlTextWriter writer = new XmlTextWriter( outStream, Encoding.UTF8 );

			// Configure writer
			writer.Formatting = Formatting.Indented;

			// Write document
			writer.WriteStartDocument( );

			// Start-- group
			writer.WriteStartElement( "PatchList", PatcherOptions.PatcherNamespace );
			writer.WriteAttributeString( "BaseAddress", this.RemoteBaseAddress );

			// Write all directories
			foreach ( string directory in this.Directories )
				writer.WriteElementString( "Directory", directory );

			// Write all files
			foreach ( PatcherFile file in this.Files )
			{
				// Each entry gets its own File element here because PatcherFile.Save writes only
				// the children, matching Load, which receives the File node.
				writer.WriteStartElement( "File" );
				file.Save( writer );
				writer.WriteEndElement( );
			}

			// End-- group
			writer.WriteEndElement( );
			// Close flushes the writer and also closes outStream.
			writer.WriteEndDocument( );

			// Close writer
			writer.Close( );
		}

		// Properties
		public PatcherDataFileDirectoryCollection Directories
		{
			get
			{
				return mDirectories;
			}
		}

		public PatcherDataFileFileCollection Files
		{
			get
			{
				return mFiles;
			}
		}

		public string RemoteBaseAddress
		{
			get
			{
				return mBaseAddr;
			}
			set
			{
				// Null and empty values are rejected, and a missing trailing slash is added, so
				// "a/b" is stored as "a/b/" and relative names resolve under b instead of
				// replacing it.
				if ( value == null )
					throw new ArgumentNullException( "value" );

				if ( value.Length == 0 )
					throw new ArgumentException( "The base address may not be empty.", "value" );

				if ( value[ value.Length - 1 ] != '/' )
					value += '/';

				mBaseAddr = value;
			}
		}

		public static string DefaultName
		{
			get
			{
				return "patch.data";
			}
		}

		// Variables
		private string mBaseAddr;
		/// <summary>
		/// Both collections are created once in the constructor and never replaced; Clear empties
		/// them in place.
		/// </summary>
		private PatcherDataFileDirectoryCollection mDirectories;
		private PatcherDataFileFileCollection mFiles;
	}
}
