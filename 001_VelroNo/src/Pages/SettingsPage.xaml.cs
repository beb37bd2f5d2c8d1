using System.Windows.Controls;

namespace VelroNo.Pages
{
    public partial class SettingsPage : Page
    {
        public SettingsPage()
        {
            InitializeComponent();
        }
    }
}
