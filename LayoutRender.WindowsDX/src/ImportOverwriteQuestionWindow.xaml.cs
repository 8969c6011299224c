/*
 * A dialog window that records a yes or no answer when one of its two buttons closes it, shows the
 * system question icon, and reports whether its check box was ticked, so callers read YesNo and
 * RememberAnswer after it closes.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace LayoutRender.WindowsDX
{
    public partial class ImportOverwriteQuestionWindow : Window
    {        
        public ImportOverwriteQuestionWindow()
        {
            InitializeComponent();
        }

        public ImageSource QuestionImage
        {
            get
            {
                // Builds a new bitmap from the system question icon on every get; Int32Rect.Empty
                // takes the whole icon.
                return Imaging.CreateBitmapSourceFromHIcon(System.Drawing.SystemIcons.Question.Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
        }

        /// <summary>
        /// Stays null unless a button closed the window.
        /// </summary>
        public bool? YesNo { get; private set; }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            this.YesNo = true;
            this.Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            this.YesNo = false;
            this.Close();
        }

        public bool RememberAnswer
        {
            get 
            {
                // IsChecked is nullable, so an unchecked, indeterminate or null state all give
                // false.
                return this.checkBox.IsChecked == true; 
            }
        }
    }
}
