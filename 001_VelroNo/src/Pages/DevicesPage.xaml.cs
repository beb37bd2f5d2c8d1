using System.Windows.Controls;

namespace VelroNo.Pages
{
    public partial class DevicesPage : Page
    {
        public DevicesPage()
        {
            InitializeComponent();
        }
    }
}
