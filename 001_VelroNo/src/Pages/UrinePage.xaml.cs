using System.Windows.Controls;

namespace VelroNo.Pages
{
    public partial class UrinePage : Page
    {
        public UrinePage()
        {
            InitializeComponent();
        }
    }
}
