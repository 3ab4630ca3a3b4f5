/*
 * Code-behind for the history view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace LantaRa.Views
{
    public partial class HistoryView : UserControl
    {
        public HistoryView()
        {
            InitializeComponent();
        }
    }
}
