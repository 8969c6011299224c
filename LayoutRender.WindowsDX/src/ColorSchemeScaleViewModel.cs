/*
 * Prepares a colour-scale view from parsed mesh data. The colour indicator of every triangle gives
 * the value range and a histogram, which is drawn as OxyPlot bars. Two editable bounds notify
 * bindings when they change.
 */
using System.Linq;

using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Axis = OxyPlot.Axes.Axis;

using Zennorio.Core;
using ImpedRender.Library.FileFormats;
using ImpedRender.Library.Model;

namespace LayoutRender.WindowsDX
{
	public class ColorSchemeScaleViewModel : PropertyChangedBase
	{
		private float newMin;
		private float newMax;

		public ColorSchemeScaleViewModel(IUIThreadHandler uiHandler, DatReader.Data rawData)
			: base(uiHandler)
		{
			// Min and Max throw on an empty sequence, so the data must hold at least one triangle.
			float[] samples = rawData.DescartesTriangles
				.Select(t => t.ColorIndicator)
				.ToArray();
			MinColorIndicator = samples.Min();
			MaxColorIndicator = samples.Max();

			var histogram = Histogram.From(samples, 0);
			var plot = new PlotModel();
			plot.IsLegendVisible = false;
			{
				var axis = new LinearAxis
				{
					Position = AxisPosition.Left,
					IsPanEnabled = false,
					IsZoomEnabled = false,
					Minimum = 0,
				};

				plot.Axes.Add(axis);
			}

			{
				var axis = new LinearAxis
				{
					Position = AxisPosition.Bottom,
					IsPanEnabled = false,
					IsZoomEnabled = false,
				};

				plot.Axes.Add(axis);
			}

			{
				var series = new RectangleBarSeries();
				series.TrackerFormatString = "Start: {2:R}\nEnd: {3:R}\nPercentage: {6:F4}";

				foreach (Histogram.Column column in histogram.Columns)
				{
					// Bar height is the column's share of all samples, not a percent: 25 of 200
					// samples gives 0.125.
					double percentage = column.SampleCount == 0
						? 0
						: (double) column.SampleCount / samples.Length;

					// Each bar spans its interval on the x axis and rises from zero to that share.
					// The left axis minimum of 0 keeps the baseline at zero.
					series.Items.Add(new RectangleBarItem(column.IntervalStart, 0d, column.IntervalEnd, percentage));
				}

				plot.Series.Add(series);
			}

			PlotModel = plot;
		}

		public float MinColorIndicator { get; }
		public float MaxColorIndicator { get; }

		/// <summary>
		/// This starts at 0, not at MinColorIndicator, until a caller sets it. Setting an equal
		/// value raises no notification.
		/// </summary>
		public float ColorSchemeMin
		{
			get => newMin;
			set
			{
				if (newMin != value)
				{
					newMin = value;
					RaisePropertyChanged(nameof(ColorSchemeMin));
				}
			}
		}
		public float ColorSchemeMax
		{
			get => newMax;
			set
			{
				if (newMax != value)
				{
					newMax = value;
					RaisePropertyChanged(nameof(ColorSchemeMax));
				}
			}
		}

		public PlotModel PlotModel { get; }
	}
}
