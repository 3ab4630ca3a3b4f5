/*
 * Code-behind for the template view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace LantaRa.Views
{
    public partial class TemplateView : UserControl
    {
        public TemplateView()
        {
            InitializeComponent();
        }
    }
}
