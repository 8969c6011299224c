using MathNet.Numerics.Statistics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ImpedRender.Library.Model
{
    /// <summary>
    /// Box-plot statistics over values paired with items, with whiskers either plain (Q ± k·IQR) or
    /// skew-adjusted by the medcouple.
    /// </summary>
    public class BoxplotCollection<T>
    {
        /// <summary>
        /// Default interquartile range multiplier for non-adjusted whiskers instead of the actual minimum and maximum.
        /// </summary>
        public const double DefaultIqrMultiplier = 1.5;

        private readonly List<KeyValuePair<double, T>> list;
        private readonly double iqrMultiplier;

        // Boxplot caluclated properties. Set by Calculate() method.
        private double median, lowerQuartile, upperQuartile, iqr, lowerWhisker, upperWhisker;
        private bool isAdjusted;

        /// <summary>
        /// Medcouple caluclated by Calculate(). Only results valid if isAdjusted is true.
        /// </summary>
        private double medcouple;

        public BoxplotCollection(double iqr_mul = DefaultIqrMultiplier)
        {
            // The multiplier must be a positive finite number; with the default 1.5 and Q1=10,
            // Q3=20, whiskers are 5 and 35.
            if(double.IsNaN(iqr_mul) || double.IsInfinity(iqr_mul) || iqr_mul <= 0) throw new ArgumentOutOfRangeException(nameof(iqr_mul), iqr_mul, $"Invalid IQR multiplier! ({iqr_mul:R})");

            this.list = new List<KeyValuePair<double, T>>();
            this.iqrMultiplier = iqr_mul;
            this.IsReady = false;
        }


        public bool IsReady { get; private set; }
        public bool IsAdjusted { get { ThrowIfNotReady(); return this.isAdjusted; } }

        // Accessible through a function so that we can throw the exception outside the Calculate() method.
        public double Median { get { ThrowIfNotReady(); return this.median; } }
        public double LowerQuartile { get { ThrowIfNotReady(); return this.lowerQuartile; } }
        public double UpperQuartile { get { ThrowIfNotReady(); return this.upperQuartile; } }
        public double LowerWhisker { get { ThrowIfNotReady(); return this.lowerWhisker; } }
        public double UpperWhisker { get { ThrowIfNotReady(); return this.upperWhisker; } }
        public double IQR { get { ThrowIfNotReady(); return this.iqr; } }

        /// <summary>
        /// Medcouple caluclated for adjusted box plots. Only valid for adjusted box plots. Less-spread lower whisker.
        /// </summary>
        public double Medcouple => IsAdjusted ? this.medcouple : throw new InvalidOperationException("This property is only valid for adjusted boxplots!");


        /// <summary>
        /// Sorts the list and partitions it into quartiles. Also computes inter quartile range.
        /// </summary>
        public void Calculate(bool adjusted)
        {
            // Require some samples to work with
            if(list.Count == 0)
                throw new InvalidOperationException("Can not create boxplot from empty collection!");

            // Results are cached until Add clears IsReady or the other kind of whiskers is asked
            // for; RemoveOutliers does not clear it, so whiskers stay those computed before removal.
            if(this.IsReady && this.isAdjusted == adjusted) return; // If already calculated, be no-op (in case user calls Calculate() multiple times)

            // The SortedArrayStatistics calls below require ascending input.
            list.Sort((x, y) => x.Key.CompareTo(y.Key));
            var values = list.Select(pair => pair.Key).ToArray();

            // Compute boxplot quartiles and IQR
            median = SortedArrayStatistics.Median(values);
            upperQuartile = SortedArrayStatistics.UpperQuartile(values);
            lowerQuartile = SortedArrayStatistics.LowerQuartile(values);
            iqr = SortedArrayStatistics.InterquartileRange(values);
            this.isAdjusted = adjusted;

            // Compute whiskers using values from Vandervieren and Hubert (2004).
            if(!adjusted)
            {
                medcouple = double.NaN;

                upperWhisker = upperQuartile + iqrMultiplier * iqr;
                lowerWhisker = lowerQuartile - iqrMultiplier * iqr;
            }
            else
            {
                // step 3 of algorithm
                medcouple = CalculateMedcouple_AltersInput(list.Select(pair => pair.Key).ToArray());

                // Skew sets the exponents: with MC=0.2, Q3=20 and IQR=10, the upper whisker is 20
                // + 1.5·10·e^0.6 ≈ 47.3 and the lower whisker is stretched less.
                if (medcouple >= 0)
                {
                    upperWhisker = upperQuartile + iqrMultiplier * iqr * Math.Exp(3 * medcouple);
                    lowerWhisker = lowerQuartile - iqrMultiplier * iqr * Math.Exp(-4 * medcouple);
                }
                else
                {
                    upperWhisker = upperQuartile + iqrMultiplier * iqr * Math.Exp(4 * medcouple);
                    lowerWhisker = lowerQuartile - iqrMultiplier * iqr * Math.Exp(-3 * medcouple);
                }
            }

            this.IsReady = true;
        }

        public void RemoveOutliers()
        {
            ThrowIfNotReady();

            double value;
            // The index only advances when nothing was removed, so the element shifted into slot i
            // is still checked.
            for(int i = 0; i < list.Count;)
            {
                value = list[i].Key;
                if(value < lowerWhisker || value > upperWhisker)  // isOutlier
                    list.RemoveAt(i);
                else
                    i++;
            }
        }



        private void ThrowIfNotReady([CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            if(!IsReady) throw new InvalidOperationException("Boxplot data not availabe! Make sure to call Calculate() first!");
        }

        public override string ToString()
        {
            int GetDecimalCount(double number)
            {
                double value = Math.Log10(Math.Abs(number));
                if(double.IsNaN(value) || double.IsInfinity(value)) return 0; // Log10(0) ... NaN

                // Magnitudes of 10 or more get no decimals, 1 to 10 get one, and smaller values
                // get enough to show the first significant digit, capped at four later, for
                // example 0.004 gives 3.
                if(value >= 1) return 0;
                if(value >= 0) return 1;
                return (int)Math.Ceiling(Math.Abs(value));
            }
            string GetFormat(double number) => $"0.{new string('#', Math.Min(GetDecimalCount(number), 4))}";

            if(!this.IsReady) return string.Empty;

            return string.Format(
                CultureInfo.InvariantCulture,
                "L={0:" + GetFormat(LowerWhisker) +  "}; Q1={1:" + GetFormat(LowerQuartile) + "}; Q2={2:" + GetFormat(Median) + "}; IQR={3:" + GetFormat(IQR) + "}; Q3={4:" + GetFormat(UpperQuartile) + "}; U={5:" + GetFormat(UpperWhisker) + "}",
                LowerWhisker, LowerQuartile, Median, IQR, UpperQuartile, UpperWhisker
            );
        }


        private static double CalculateMedcouple_AltersInput(double[] X)
        {
            // The array is reordered and scaled in place, so callers must not reuse it.
            if (X == null || X.Length == 0) throw new ArgumentException();

            // Sort
            double xm = ArrayStatistics.MedianInplace(X);
            // Descending order matches the index-based tie rule below, which depends on i and j
            // positions.
            Array.Sort(X, (x, y) => y.CompareTo(x));

            var upper_values = X.Where(xi => xi >= xm).ToArray();
            var lower_values = X.Where(xi => xi <= xm).ToArray();
            int np = upper_values.Length;
            int nm = lower_values.Length;
            var maxAbsX = X.Select(value => Math.Abs(value)).Max();
            // Scaling by twice the largest magnitude keeps values within [-1, 1]; the kernel ratio
            // does not change because both parts scale equally. All zeros need no scaling.
            var delta = maxAbsX == 0 ? 1 : 2 * maxAbsX;

            // These alias the arrays above, so scaling overwrites them; each element is read
            // before it is written, so this is harmless.
            var upperScaled = upper_values;
            var lowerScaled = lower_values;

            for (int i = 0; i < upper_values.Length; ++i)
                upperScaled[i] = (upper_values[i] - xm) / delta; // X+

            for (int j = 0; j < lower_values.Length; ++j)
                lowerScaled[j] = (lower_values[j] - xm) / delta; // X-

            var h = new double[np * nm];
            for (int i = 0; i < np; ++i)
            {
                double a = upperScaled[i];
                for (int j = 0; j < nm; ++j)
                {
                    double z = lowerScaled[j];
                    int k = i * nm + j;

                    // h[k]
                    if (a == z) h[k] = Math.Sign(np - 1 - i - j);
                    else h[k] = (a + z) / (a - z);
                }
            }
            return ArrayStatistics.MedianInplace(h);
        }

        public int Count => list.Count;
        public void Add(double value, T item)
        {
            if(double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentOutOfRangeException(nameof(value));
            list.Add(new KeyValuePair<double, T>(value, item));
            this.IsReady = false;
        }

        public IEnumerable<KeyValuePair<double, T>> GetItems(bool includeOutliers)
        {
            if(!includeOutliers) ThrowIfNotReady();
            foreach(var pair in list)
            {
                // Without a prior Calculate both whiskers are 0, so this is only meaningful when
                // outliers are included or IsReady is set.
                bool isOutlier = pair.Key < lowerWhisker || pair.Key > upperWhisker;
                if(includeOutliers || !isOutlier) yield return pair;
            }
        }
    }
}
