/*
 * Code-behind for the dashboard view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace LantaRa.Views
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            InitializeComponent();
        }
    }
}
