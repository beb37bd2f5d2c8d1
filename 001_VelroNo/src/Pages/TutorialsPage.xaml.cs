using System.Windows;
using System.Windows.Controls;
using VelroNo.Shared.Localization;
using VelroNo.Helpers;

namespace VelroNo.Pages
{
    public partial class TutorialsPage : Page
    {
        public TutorialsPage()
        {
            InitializeComponent();
            Loaded   += (_, __) => ApplyLanguage();
            LocalizationManager.LanguageChanged += ApplyLanguage;
            Unloaded += (_, __) => LocalizationManager.LanguageChanged -= ApplyLanguage;
        }

        private void ApplyLanguage()
        {
            FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            PageLocalizationHelper.Apply(this);
        }
    }
}
