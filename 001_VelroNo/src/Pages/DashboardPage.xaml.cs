using System.Windows.Controls;

namespace VelroNo.Pages
{
    public partial class DashboardPage : Page
    {
        public DashboardPage()
        {
            InitializeComponent();
        }
    }
}
