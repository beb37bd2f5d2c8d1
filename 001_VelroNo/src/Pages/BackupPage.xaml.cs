using System.Windows.Controls;

namespace VelroNo.Pages
{
    public partial class BackupPage : Page
    {
        public BackupPage()
        {
            InitializeComponent();
        }
    }
}
