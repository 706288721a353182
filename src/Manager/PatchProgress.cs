/*
 * Mutable value-type counter that pairs a current and a total amount, with a percentage derived
 * from them.
 */
namespace Patcher.Manager
{
	public struct PatchProgress
	{
		public PatchProgress( long current, long total )
		{
			mCurrent = current;
			mTotal = total;
		}

		public long Current
		{
			get
			{
				return mCurrent;
			}
			set
			{
				mCurrent = value;
			}
		}

		public long Total
		{
			get
			{
				return mTotal;
			}
			set
			{
				mTotal = value;
			}
		}

		public float PercentComplete
		{
			get
			{
				// A total of zero or less gives 0 instead of dividing; Current 3 of Total 4 gives
				// 75, and nothing caps the result at 100.
				if ( this.Total <= 0 )
					return 0.0f;

				return ( float )( ( double )this.Current / this.Total * 100.0 );
			}
		}

		// Variables
		private long mCurrent;
		private long mTotal;
	}
}
