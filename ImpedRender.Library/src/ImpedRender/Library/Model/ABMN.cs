/*
 * Immutable set of four integer sensor numbers labelled A, B, M and N, copied to and from
 * four-element arrays.
 */
namespace ImpedRender.Library.Model {
	public struct ABMN {

		internal ABMN(int[] array) : this(array[0], array[1], array[2], array[3]) {
		}
		internal ABMN(int a, int b, int m, int n) {
			A = a;
			B = b;
			M = m;
			N = n;
		}

		public int A { get; }
		public int B { get; }
		public int M { get; }
		public int N { get; }

		/// <summary>
		/// Fields are checked in the order A, B, M, N, so a repeated number yields the earlier
		/// letter (A=3, M=3 gives 'A'); no match returns null.
		/// </summary>
		public char? GetChar(int oneBasedSensorNumber) {
			if (A == oneBasedSensorNumber) { return 'A'; }
			if (B == oneBasedSensorNumber) { return 'B'; }
			if (M == oneBasedSensorNumber) { return 'M'; }
			if (N == oneBasedSensorNumber) { return 'N'; }

			return null;
		}

		public void CopyTo(int[] array) {
			array[0] = A;
			array[1] = B;
			array[2] = M;
			array[3] = N;
		}

		public override string ToString() => string.Format("{0} {1} {2} {3}", A, B, M, N);
	}
}
