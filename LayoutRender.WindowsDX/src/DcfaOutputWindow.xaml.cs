/*
 * A window that only loads its XAML through InitializeComponent.
 */
using System.Windows;

namespace LayoutRender.WindowsDX
{
    public partial class DcfaOutputWindow : Window
    {
        public DcfaOutputWindow()
        {
            InitializeComponent();
        }
    }
}
