/*
 * WPF window code-behind whose constructor just loads the XAML-defined layout.
 */
using System.Windows;

namespace ROMForge.Windows
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }
    }
}
