/*
 * Creates the view model once the window has loaded and makes it the binding source. Closing the
 * window kills any PrivoTo process still running.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PrivoTo.Scheduler {
	public partial class MainWindow : Window {
		public MainWindow() {
			this.InitializeComponent();
		}
		private void Window_Loaded(object sender, RoutedEventArgs e) {
			try {
				this.mainVM = new MainViewModel(this);
				this.DataContext = this.mainVM;
				// Posted to the dispatcher, so it runs after the data context is set. Each box
				// ends up empty, but its text has changed twice.
				this.Dispatcher.BeginInvoke(new Action(() => {
					this.inputTextBox.Text = " ";
					this.inputTextBox.Text = string.Empty;
					this.outputTextBox.Text = " ";
					this.outputTextBox.Text = string.Empty;
				}));
			} catch (Exception exception) {
				MainViewModel.HandleException(exception);
			}
		}
		private void Window_Closed(object sender, EventArgs e) {
			try {
				this.mainVM.OnExit();
			} catch (Exception exception) {
				MainViewModel.HandleException(exception);
			}
		}
		private MainViewModel mainVM;
	}
}
