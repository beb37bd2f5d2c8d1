using System.Windows;
using VelroNo.Helpers;
using VelroNo.Shared.Localization;

namespace VelroNo.Windows;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        ApplyLanguage();
    }

    /// <summary>
    /// Shows the current start-up step under the progress bar, in the current language.
    /// </summary>
    public void SetStatus(string text)
    {
        StatusText.Text = text;
        ApplyLanguage();
    }

    private void ApplyLanguage()
    {
        FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        PageLocalizationHelper.Apply(this);
    }
}
