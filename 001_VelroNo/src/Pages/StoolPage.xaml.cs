using System.Windows.Controls;

namespace VelroNo.Pages
{
    public partial class StoolPage : Page
    {
        public StoolPage()
        {
            InitializeComponent();
        }
    }
}
