using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ImpedRender.Library.Model
{
    public class Histogram
    {
        public static Histogram From(float[] values, int numColumns = 0)
        {
            if(values is null || values.Length == 0) throw new ArgumentException();
            foreach (var n in values) 
                if (float.IsInfinity(n) || float.IsNaN(n))
                    throw new ArgumentException();

            if (numColumns <= 0)
                numColumns = (int)Math.Round(Math.Sqrt(values.Length));



            var min = values.Min();
            var max = values.Max();
            // When every value is equal the width is zero and all samples land in the last column
            // through the equality check.
            var bucketWidth = (max - min) / numColumns;
            var buckets = new Column[numColumns];

            for(int i = 0; i < buckets.Length; ++i)
            {
                float columnStart = min + i * bucketWidth;
                bool isLastColumn = i == buckets.Length - 1;
                // Each end is computed as the next column's start, and the last column ends at the
                // maximum, so rounding neither drops nor doubles a sample.
                float columnEnd = isLastColumn ? max : min + (i + 1) * bucketWidth;
                // The closing bound is inclusive only for the last column so that the maximum is
                // counted.
                var sampleCount = values.Where(v => columnStart <= v && (v < columnEnd || (v == columnEnd && isLastColumn))).Count();
                buckets[i] = new Column(columnStart, columnEnd, sampleCount);
            }
            return new Histogram(buckets);
        }

        private Histogram(Column[] columns)
        {
            if (columns == null || columns.Length == 0) throw new ArgumentException();

            Columns = new ReadOnlyCollection<Column>(columns);
        }

        public ReadOnlyCollection<Column> Columns { get; }

        // This function is used to detect outliers in the histogram. When real data samples are below a certain count,
        // the noise becomes too apparent and greedy components of the curve fitting algorithm attempt to rectify large segments.
        // Detecting these segments allows us to remove them before reevaluating.
        public bool HasLargeLastColumn
        {
            get
            {
                // A multiplier of 2.2 makes the test stricter than the default 1.5, so only a
                // clearly oversized last column counts.
                var boxplot = new BoxplotCollection<int>(2.2);
                // Only the upper half of the columns forms the reference distribution, so the last
                // column is compared against its neighbourhood rather than the peak.
                Columns.Skip(Columns.Count() / 2).Select(c => c.SampleCount).ToList().ForEach(v => boxplot.Add(v, v));
                boxplot.Calculate(false);
                // The last column is part of the sample itself, so it is compared with a whisker
                // it helped set; it counts as large only above it, so equal columns never do.
                return Columns.Last().SampleCount > boxplot.UpperWhisker;
            }
        }

        /// <summary>
        /// Column represents an interval from Start (inclusive) to End (exclusive) where End is the start of the
        /// next column (if there is one. For the last column, End is inclusive).
        /// Count is the # of values in the data set that fall into this interval.
        /// </summary>
        public struct Column
        {
            internal Column(float start, float end, int count)
            {
                this.IntervalStart = start;
                this.IntervalEnd = end;
                this.SampleCount = count;
            }
            public float IntervalStart { get; }
            public float IntervalEnd { get; }
            public int SampleCount { get; }
        }
    }
}
