/*
 * Lets the user set a new PIN by typing it twice. PinGuard.ChangePin stores it only after both
 * checks pass, and the window closes itself a second later.
 */
using System;
using System.Windows;
using System.Windows.Media;
using VelroNo.Shared.Security;

namespace VelroNo.Windows;

public partial class ChangePinWindow : Window
{
    public ChangePinWindow()
    {
        InitializeComponent();
        Loaded += (s, e) => NewPin.Focus();
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        var newPin = NewPin.Password;
        var confirm = ConfirmPin.Password;

        // Length is checked before matching, so a short PIN reports the length error even when the
        // two boxes differ.
        if (newPin.Length < 4)
        {
            ShowMessage("الرمز يجب أن يكون 4 أحرف على الأقل", true);
            return;
        }
        if (newPin != confirm)
        {
            ShowMessage("الرمزان غير متطابقين", true);
            return;
        }

        PinGuard.ChangePin(newPin);
        ShowMessage("تم حفظ الرمز الجديد بنجاح", false);

        // The timer stops on its first tick, so the success message shows for one second before a
        // single Close.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (s, ev) => { timer.Stop(); Close(); };
        timer.Start();
    }

    private void ShowMessage(string text, bool isError)
    {
        Msg.Text = text;
        Msg.Foreground = new SolidColorBrush(isError
            ? Color.FromRgb(231, 76, 60)
            : Color.FromRgb(39, 174, 96));
        Msg.Visibility = Visibility.Visible;
    }
}
