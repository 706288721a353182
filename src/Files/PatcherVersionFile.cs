/*
 * Reads and writes the small version document, whose only content is one DataFile entry: a
 * PatcherFile giving the data file's name, size, time and hash. Load finds the PatchInfo root and
 * hands the DataFile element to PatcherFile.Load, and Save writes the same structure back.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Patcher.Files
{
	public sealed class PatcherVersionFile
	{
		public PatcherVersionFile()
		{
			mDataFile = new PatcherFile( );
		}

		public void Load( string filename )
		{
			// Read-only open, like the data file loader.
			using ( Stream inStream = File.OpenRead( filename ) )
				this.Load( inStream );
		}

		public void Load( Stream inStream )
		{
			XmlDocument xml;
			XmlNode root;
			XmlNode dataFileNode;

			try
			{
				xml = new XmlDocument( );
				// As in the data file loader, external resources are not resolved.
				xml.XmlResolver = null;
				xml.Load( new StreamReader( inStream, Encoding.UTF8 ) );

				root = Utility.NullCheck( xml[ "PatchInfo", PatcherOptions.PatcherNamespace ] );
				// A missing root or DataFile throws SerializationException from NullCheck; only
				// XmlException is wrapped by the catch below.
				dataFileNode = Utility.NullCheck( root[ "DataFile" ] );
			}
			catch ( XmlException e )
			{
				throw new SerializationException( "Error loading patcher version file.", e );
			}

			// Runs outside the try, so the entry's own SerializationException passes to the caller
			// as thrown.
			this.DataFile.Load( dataFileNode );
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

			// Start--
			writer.WriteStartElement( "PatchInfo", PatcherOptions.PatcherNamespace );

			// Write data file stuff
			writer.WriteStartElement( "DataFile" );
			// The child writes only the inner elements; the DataFile wrapper is written here.
			this.DataFile.Save( writer );
			writer.WriteEndElement( );

			// End--
			writer.WriteEndElement( );
			writer.WriteEndDocument( );

			// Close writer
			writer.Close( );
		}

		// Properties
		public PatcherFile DataFile
		{
			get
			{
				return mDataFile;
			}
		}

		public static string DefaultName
		{
			get
			{
				return "patch.version";
			}
		}

		private PatcherFile mDataFile;
	}
}
