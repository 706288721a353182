/*
 * Computes SHA-512 digests of a stream or a named file; each result is 64 bytes.
 */
using System.IO;
using System.Security.Cryptography;

namespace Patcher
{
	public sealed class HashComputer
	{
		private HashComputer()
		{
		}

		public static byte[] Compute( Stream inStream )
		{
			SHA512 hasher = new SHA512Managed( );
			// Reads from the stream's current position to its end.
			return hasher.ComputeHash( inStream );
		}

		public static byte[] Compute( string filename )
		{
			using ( FileStream inStream = File.Open( filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
				return Compute( inStream );
		}
	}
}
