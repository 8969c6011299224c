/*
 * Two IEqualityComparer<float> implementations, tolerance-based and exact, each with a shared
 * Default instance.
 */
using System;
using System.Collections.Generic;

namespace ImpedRender.Library.Rendering
{
    public static class FloatEqualityComparer
    {
        public struct MaxAbsoluteError : IEqualityComparer<float>
        {
            private const double DefaultMaxError = 1e-6;
            private readonly double maxError;

            public MaxAbsoluteError(double maxError)
            {
                if (double.IsNaN(maxError) || double.IsInfinity(maxError) || maxError < 0)
                    throw new ArgumentOutOfRangeException(nameof(maxError));

                this.maxError = maxError;
            }

            /// <summary>
            /// Equal when the difference is strictly below the tolerance: with the 1e-6 default,
            /// 1.0f and 1.0000005f match, but 1.0f and 1.00001f do not. NaN never matches.
            /// </summary>
            public bool Equals(float x, float y)
            {
                return Math.Abs(x - y) < this.maxError;
            }

            /// <summary>
            /// Throws, so this comparer cannot back hash-based collections such as Dictionary or
            /// HashSet.
            /// </summary>
            public int GetHashCode(float obj)
            {
                throw new NotSupportedException();
            }

            public static readonly MaxAbsoluteError Default = new MaxAbsoluteError(DefaultMaxError);
        }

        public struct Exact : IEqualityComparer<float>
        {
            public static readonly Exact Default = new Exact();

            /// <summary>
            /// Plain ==, so NaN differs from itself and 0.0f equals -0.0f.
            /// </summary>
            public bool Equals(float x, float y)
            {
                return x == y;
            }

            public int GetHashCode(float obj)
            {
                return obj.GetHashCode();
            }
        }
    }
}
