using System.Windows.Controls;

namespace VelroNo.Pages
{
    public partial class TutorialsPage : Page
    {
        public TutorialsPage()
        {
            InitializeComponent();
        }
    }
}
