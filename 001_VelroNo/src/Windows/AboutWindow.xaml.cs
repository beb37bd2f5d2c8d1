/*
 * Builds the About window: it localizes the window, shows the machine's hardware ID and colors a
 * license badge from the current license state. The constructor runs these steps in order after
 * loading the XAML controls. The support button opens a WhatsApp chat whose prefilled text carries
 * that same hardware ID.
 */
#nullable disable
using System;
using System.Windows;
using VelroNo.Shared.Licensing;
using VelroNo.Shared.Localization;
using VelroNo.Helpers;

namespace VelroNo.Windows
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            // Must run first, because every later step writes to the named controls it creates.
            InitializeComponent();
            ApplyLanguage();
            HwIdBox.Text = LicenseEngine.GetHardwareId();
            SetupLicenseBadge();
        }

        private void SetupLicenseBadge()
        {
            // The trial check comes before the license-type checks, so an active trial shows the
            // trial badge whatever CurrentLicenseType holds. The three parts are joined with no
            // added spaces: with 5 days left the text is the SubTrial string, then "5", then the
            // DaysLeft string.
            if (App.LicenseStatus == ActivationStatus.TrialActive)
            {
                LicenseBadge.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xf1, 0xc4, 0x0f));
                LicenseText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x5a, 0x46, 0x00));
                LicenseText.Text = LocalizationManager.Get("SubTrial")
                    + LicenseEngine.TrialDaysLeft + LocalizationManager.Get("DaysLeft");
            }
            else if (LicenseEngine.CurrentLicenseType == "LIFETIME")
            {
                LicenseBadge.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x27, 0xae, 0x60));
                LicenseText.Foreground = System.Windows.Media.Brushes.White;
                LicenseText.Text = LocalizationManager.Get("SubLifetime");
            }
            else if (LicenseEngine.CurrentLicenseType == "MONTHLY")
            {
                LicenseBadge.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x7c, 0xe8, 0xa4));
                LicenseText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x0e, 0x5a, 0x2a));
                LicenseText.Text = LocalizationManager.Get("SubMonthly");
            }
            else
            {
                // Any other type string lands here, including null or an unknown value, and is
                // shown as inactive.
                LicenseBadge.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xe7, 0x4c, 0x3c));
                LicenseText.Foreground = System.Windows.Media.Brushes.White;
                LicenseText.Text = LocalizationManager.Get("SubInactive");
            }
        }

        private void BtnSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The whole message is escaped so that spaces and non-ASCII localized text survive
                // as the query value.
                string msg = Uri.EscapeDataString(LocalizationManager.Get("SupportInquiry") + LicenseEngine.GetHardwareId());
                // UseShellExecute makes the shell open the URL with its default handler, instead
                // of trying to run it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "https://wa.me/" + LicenseEngine.WhatsAppNumber + "?text=" + msg)
                { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failure to launch is reported in a message box, so the click never throws.
                MessageBox.Show(LocalizationManager.Get("Error") + ": " + ex.Message,
                    "VelroNo", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void ApplyLanguage()
        {
            FlowDirection = LocalizationManager.IsLTR
                ? System.Windows.FlowDirection.LeftToRight
                : System.Windows.FlowDirection.RightToLeft;
            Title = LocalizationManager.Get("About");
            PageLocalizationHelper.Apply(this);
        }
    }
}
