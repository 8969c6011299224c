using System.Windows;

namespace LayoutRender.WindowsDX
{
    public partial class ColorSchemeScaleWindow : Window
    {
        public ColorSchemeScaleWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Cast fails unless the caller sets DataContext to a ColorSchemeScaleViewModel before a
        /// button is clicked.
        /// </summary>
        ColorSchemeScaleViewModel VM => (ColorSchemeScaleViewModel)DataContext;

        void OK_Click(object sender, RoutedEventArgs e)
        {
            // Equal or reversed bounds leave the dialog open; setting DialogResult closes it.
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
