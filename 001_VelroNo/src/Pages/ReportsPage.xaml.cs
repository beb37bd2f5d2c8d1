using System.Windows.Controls;

namespace VelroNo.Pages
{
    public partial class ReportsPage : Page
    {
        public ReportsPage()
        {
            InitializeComponent();
        }
    }
}
