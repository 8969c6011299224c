using System.Windows;

namespace LayoutRender.WindowsDX
{
	/// <summary>
	/// The options dialog; its DataContext is an OptionsWindowViewModel.
	/// </summary>
	public partial class OptionsWindow : Window
	{
		public OptionsWindow()
		{
			InitializeComponent();
		}
	}
}
