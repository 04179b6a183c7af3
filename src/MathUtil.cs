using System;

namespace PsiKeepers {
	public static class MathUtil {
		public static float Lerp( float a, float b, float t ) {
			return a + ( b - a ) * t;
		}

		public static int Clamp( int value, int min, int max ) {
			return Math.Max( min, Math.Min( max, value ) );
		}

		public static float Clamp( float value, float min, float max ) {
			return Math.Max( min, Math.Min( max, value ) );
		}

		/// <summary>
		/// Wraps value into [min, max), also from below min and from more than one period away.
		/// </summary>
		public static float WrapRange( float value, float min, float max ) {
			float range = max - min;
			float ofs = ( value - min ) % range;
			if( ofs < 0 ) {
				ofs += range;
			}
			return min + ofs;
		}

		public static float Rad2Deg( float rad ) {
			return (float)( rad * 180.0 / Math.PI );
		}

		/// <summary>
		/// Signed shortest turn in radians from one angle to another, within [-PI, PI].
		/// </summary>
		public static float AngleDiff( float from, float to ) {
			return WrapRange( to - from + (float)Math.PI, 0, (float)( 2.0 * Math.PI ) ) - (float)Math.PI;
		}
	}
}
