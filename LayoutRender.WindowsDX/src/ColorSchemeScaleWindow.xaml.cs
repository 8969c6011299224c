/*
 * A dialog that renders the view model's plot to a PNG once on load and shows it as a static
 * image. OK closes the dialog with true only when the minimum is below the maximum.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace LayoutRender.WindowsDX
{
    public partial class ColorSchemeScaleWindow : Window
    {
        public ColorSchemeScaleWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The DataContext must be a ColorSchemeScaleViewModel, or the cast throws.
        /// </summary>
        ColorSchemeScaleViewModel VM => (ColorSchemeScaleViewModel)DataContext;

        /// <summary>
        /// The histogram is drawn once, as an image of the view model's plot.
        /// </summary>
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            using (var stream = new MemoryStream())
            {
                new OxyPlot.SkiaSharp.PngExporter { Width = (int)plotImage.Width, Height = (int)plotImage.Height }.Export(VM.PlotModel, stream);
                stream.Position = 0;

                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image stays valid after the
                // using block disposes the stream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                plotImage.Source = image;
            }
        }

        void OK_Click(object sender, RoutedEventArgs e)
        {
            // If the minimum equals or exceeds the maximum (e.g. 5 and 5), DialogResult stays
            // unset and the window remains open.
            if(VM.ColorSchemeMin < VM.ColorSchemeMax)
            {
                DialogResult = true;
            }

        }
        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
