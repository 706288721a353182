/*
 * Shared helpers: byte-array equality, Latin-1 conversion between strings and bytes, and
 * NullCheck, which turns a missing XML node or attribute into the SerializationException the
 * loaders report.
 */
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Patcher
{
	internal sealed class Utility
	{
		private Utility()
		{
		}

		public static bool CompareArray( byte[] array1, byte[] array2 )
		{
			// Two nulls compare unequal, as does null against an array; lengths and all bytes must
			// match.
			if ( array1 == null || array2 == null )
				return false;

			if ( array1.Length != array2.Length )
				return false;

			for ( int i = 0; i < array1.Length; ++i )
				if ( array1[ i ] != array2[ i ] )
					return false;

			return true;
		}

		public static byte[] GetBytes( string data )
		{
			// Latin-1 uses one byte per character, so a byte array's length equals the string's
			// length.
			return Encoding.GetEncoding( "iso-8859-1" ).GetBytes( data );
		}

		public static string GetString( byte[] data )
		{
			return Encoding.GetEncoding( "iso-8859-1" ).GetString( data );
		}

		public static XmlAttribute NullCheck( XmlAttribute value )
		{
			NullCheck( (object) value );
			return value;
		}

		public static XmlNode NullCheck( XmlNode value )
		{
			NullCheck( (object) value );
			return value;
		}

		public static object NullCheck( object value )
		{
			if ( value == null )
				throw new SerializationException( "Patch file missing element." );
			return value;
		}
	}
}
