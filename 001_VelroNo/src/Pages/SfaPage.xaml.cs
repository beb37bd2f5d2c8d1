using System.Windows.Controls;

namespace VelroNo.Pages
{
    public partial class SfaPage : Page
    {
        public SfaPage()
        {
            InitializeComponent();
        }
    }
}
