/*
 * Code-behind for the settings view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace LantaRa.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
