using System.Windows.Controls;

namespace VelroNo.Pages
{
    public partial class HistoryPage : Page
    {
        public HistoryPage()
        {
            InitializeComponent();
        }
    }
}
