using System.Windows.Controls;

namespace VelroNo.Pages
{
    public partial class UsersPage : Page
    {
        public UsersPage()
        {
            InitializeComponent();
        }
    }
}
