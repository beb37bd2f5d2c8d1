using System.Windows.Controls;

namespace VelroNo.Pages
{
    public partial class WaitingPage : Page
    {
        public WaitingPage()
        {
            InitializeComponent();
        }
    }
}
