/*
 * Dialog that pre-fills a text box with the stored error-report email address when it loads and
 * writes a non-blank edited address back when it closes.
 */
using Zennorio;
using System;
using System.Windows;
using System.Windows.Controls;


namespace LayoutRender.WindowsDX
{
    /// <summary>
    /// Interaction logic for ErrorReportWindow.xaml
    /// </summary>
    public partial class ErrorReportWindow : Window
    {
        private string initialEmail;

        public ErrorReportWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            initialEmail = PrivoToErrorReport.EmailAddress;
            textBox.Text = initialEmail;
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog, which returns true to
            // the caller.
            DialogResult = true;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // This runs on every close, including cancel, and blank text keeps the previously
            // stored address.
            if(!string.IsNullOrWhiteSpace(textBox.Text))
            {
                PrivoToErrorReport.EmailAddress = textBox.Text;
            }
        }
    }
}
