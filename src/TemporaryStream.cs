/*
 * Buffers data either in memory or in a temporary file, chosen from the size promised at
 * construction, and passes every read, write, seek and length call to that inner stream. Close
 * closes the inner stream and, in the file case, deletes the temporary file, so callers must close
 * it to clean up.
 */
using System;
using System.IO;

namespace Patcher
{
	internal class TemporaryStream : Stream, IDisposable
	{
		public TemporaryStream() : this( MemoryFileBufferSize )
		{
		}

		public TemporaryStream( long expectedSize )
		{
			// Sizes under 65536 bytes stay in memory and larger ones go to disk; the parameterless
			// constructor passes exactly 65536, so it takes the temporary-file path.
			if ( expectedSize < MemoryFileBufferSize )
			{
				mTempFileName = null;
				mInnerStream = new MemoryStream();
			}
			else
			{
				mTempFileName = Path.GetTempFileName();
				mInnerStream = File.Create( mTempFileName );
			}
		}

		public override void Close()
		{
			// mClosed turns a second Close, such as Dispose after an explicit Close, into a no-op.
			if ( !mClosed )
			{
				this.Flush();

				// Let the underlying stream close
				this.InnerStream.Close();

				if ( mTempFileName != null )
					File.Delete( mTempFileName );

				mClosed = true;
			}
		}

		public override void Flush()
		{
			this.InnerStream.Flush();
		}

		public override int Read( byte[] buffer, int offset, int count )
		{
			return this.InnerStream.Read( buffer, offset, count );
		}

		public override void Write( byte[] buffer, int offset, int count )
		{
			this.InnerStream.Write( buffer, offset, count );
		}

		public override long Seek( long offset, SeekOrigin origin )
		{
			return this.InnerStream.Seek( offset, origin );
		}

		public override void SetLength( long value )
		{
			this.InnerStream.SetLength( value );
		}

		void IDisposable.Dispose()
		{
			this.Close();
		}

		public override bool CanRead
		{
			get
			{
				return this.InnerStream.CanRead;
			}
		}

		public override bool CanSeek
		{
			get
			{
				return this.InnerStream.CanSeek;
			}
		}

		public override bool CanWrite
		{
			get
			{
				return this.InnerStream.CanWrite;
			}
		}

		public override long Length
		{
			get
			{
				return this.InnerStream.Length;
			}
		}

		public override long Position
		{
			get
			{
				return this.InnerStream.Position;
			}
			set
			{
				this.InnerStream.Position = value;
			}
		}

		protected Stream InnerStream
		{
			get
			{
				return mInnerStream;
			}
		}

		private static long MemoryFileBufferSize
		{
			get
			{
				// 64 kilobytes
				return 65536L;
			}
		}

		// Variables
		private bool mClosed;
		private Stream mInnerStream;
		private string mTempFileName;
	}
}
