/*
 * Runs the licensing dialog. It shows this machine's hardware ID and a coloured banner chosen from
 * the activation reason, then waits for the user to enter an activation code, start a trial, copy
 * the ID or open a WhatsApp chat carrying it. A successful activation or trial start sets
 * Activated and App.LicenseStatus before closing the window. Closing without Activated asks the
 * user to confirm leaving the program.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VelroNo.Shared.Licensing;

namespace VelroNo.Windows;

public partial class ActivationWindow : Window
{
    /// <summary>
    /// Set only by a successful code activation or by starting the trial, and always before Close,
    /// so OnClosing can skip its exit prompt.
    /// </summary>
    public bool Activated { get; private set; }
    private readonly ActivationStatus _reason;

    public ActivationWindow(ActivationStatus reason)
    {
        InitializeComponent();
        _reason = reason;
        HwIdBox.Text = LicenseEngine.GetHardwareId();
        SetupStatusMessage();
        // The trial button is made visible only for a first run, so an expired trial cannot be
        // restarted from here.
        if (reason == ActivationStatus.FirstRun)
            BtnTrial.Visibility = Visibility.Visible;
        CodeBox.Focus();
    }

    private void SetupStatusMessage()
    {
        // The reason picks both text and banner colour: blue for first run and for any unlisted
        // reason, orange for an expired trial or a new month, red for wrong device, clock change
        // or a corrupt file.
        var (msg, color) = _reason switch
        {
            ActivationStatus.FirstRun           => ("مرحبا بك في VelroNo",                       Color.FromRgb(26, 106, 191)),
            ActivationStatus.TrialExpired       => ("انتهت فترة التجربة المجانية 7 ايام",          Color.FromRgb(230, 126, 34)),
            ActivationStatus.NewMonth           => ("بدا شهر جديد يرجى تجديد الاشتراك",        Color.FromRgb(230, 126, 34)),
            ActivationStatus.WrongDevice        => ("هذا الترخيص مرتبط بجهاز اخر",            Color.FromRgb(231, 76, 60)),
            ActivationStatus.ClockTamper        => ("تم اكتشاف تغيير في تاريخ الجهاز",        Color.FromRgb(231, 76, 60)),
            ActivationStatus.Corrupt            => ("ملف الترخيص تالف - يرجى اعادة التفعيل",  Color.FromRgb(231, 76, 60)),
            _                                   => ("ترقية او تجديد الاشتراك",                 Color.FromRgb(26, 106, 191))
        };
        StatusText.Text = msg;
        StatusBorder.Background = new SolidColorBrush(color);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!Activated)
        {
            var result = MessageBox.Show("لم يتم التفعيل بعد - هل تريد الخروج من البرنامج؟",
                "VelroNo", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any answer other than Yes cancels the close, so the window stays open until
            // activation or an explicit Yes.
            if (result != MessageBoxResult.Yes) { e.Cancel = true; return; }
        }
        base.OnClosing(e);
    }

    private void TryActivate()
    {
        string code = CodeBox.Text.Trim();
        // Empty or whitespace-only input is ignored silently, including an Enter press in an empty
        // box.
        if (code.Length == 0) return;

        var (ok, type) = LicenseEngine.Activate(code);
        if (ok)
        {
            Activated = true;
            App.LicenseStatus = ActivationStatus.OK;
            // A returned type of "LIFETIME" is shown as a lifetime subscription; every other type
            // is shown as monthly.
            MessageBox.Show($"تم تفعيل البرنامج بنجاح\nنوع الاشتراك: {(type == "LIFETIME" ? "دائمي" : "شهري")}",
                "VelroNo", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        else
        {
            CodeMessage.Foreground = new SolidColorBrush(Color.FromRgb(231, 76, 60));
            CodeMessage.Text = "الكود غير صحيح او غير مخصص لهذا الجهاز";
        }
    }

    private void BtnActivate_Click(object sender, RoutedEventArgs e) => TryActivate();

    private void CodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) TryActivate();
    }

    private void BtnTrial_Click(object sender, RoutedEventArgs e)
    {
        LicenseEngine.StartTrial();
        App.LicenseStatus = ActivationStatus.TrialActive;
        Activated = true;
        Close();
    }

    private void BtnCopy_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(HwIdBox.Text);
        BtnCopy.Content = "تم النسخ";
        // The timer puts the button label back after 2 seconds and stops itself on its first tick,
        // so it fires once per click.
        var timer = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (s, args) => { BtnCopy.Content = "نسخ"; timer.Stop(); };
        timer.Start();
    }

    private void BtnWhatsApp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // EscapeDataString encodes the Arabic text, the newline and the ID so they survive as
            // a single query-string value.
            string msg  = Uri.EscapeDataString($"مرحبا، اريد تفعيل برنامج VelroNo\nHW-ID: {HwIdBox.Text}");
            string url  = $"https://wa.me/{LicenseEngine.WhatsAppNumber}?text={msg}";
            // UseShellExecute hands the link to the system's default handler; any failure here is
            // caught and shown as an error box.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show("خطا: " + ex.Message, "VelroNo", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
