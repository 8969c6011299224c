using System.Windows;
using System.Windows.Input;

namespace LayoutRender.WindowsDX
{
	/// <summary>
	/// Lets the user pick one layer of an imported project; the first layer starts selected.
	/// </summary>
	public partial class SelectArborSonic3DLayerWindow : Window
	{
		public SelectArborSonic3DLayerWindow(string[] layerNames)
		{
			InitializeComponent();

			this.listBox.ItemsSource = layerNames;
			this.listBox.SelectedIndex = 0;
		}

		/// <summary>
		/// The index of the chosen layer in the names given to the constructor.
		/// </summary>
		public int SelectedIndex => this.listBox.SelectedIndex;

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			if (this.SelectedIndex >= 0)
			{
				this.DialogResult = true;
			}
		}

		private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			this.OK_Click(sender, e);
		}
	}
}
