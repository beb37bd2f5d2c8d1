/*
 * Modal PIN prompt: TryEnter checks the entered PIN with PinGuard.Verify and, on success, sets
 * Granted and closes, which the caller reads after ShowDialog returns. On failure it shows an
 * error, clears the box and shakes the window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VelroNo.Shared.Security;

namespace VelroNo.Windows;

public partial class AccessDeniedWindow : Window
{
    /// <summary>
    /// Stays false on cancel or any close other than a verified PIN.
    /// </summary>
    public bool Granted { get; private set; }

    public AccessDeniedWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => PinBox.Focus();
    }

    private void PinBox_GotFocus(object sender, RoutedEventArgs e)
    {
        PinBorder.BorderBrush   = new SolidColorBrush(Color.FromRgb(26, 106, 191));
        PinBorder.BorderThickness = new Thickness(1.5);
    }

    private void PinBox_LostFocus(object sender, RoutedEventArgs e)
    {
        PinBorder.BorderBrush   = new SolidColorBrush(Color.FromRgb(221, 232, 245));
        PinBorder.BorderThickness = new Thickness(1);
    }

    private void TryEnter()
    {
        var pin = PinBox.Password;
        // An empty PIN is ignored without showing the error.
        if (string.IsNullOrEmpty(pin)) return;

        if (PinGuard.Verify(pin))
        {
            Granted = true;
            Close();
        }
        else
        {
            ErrorMsg.Visibility = Visibility.Visible;
            PinBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(231, 76, 60));
            PinBox.Clear();
            PinBox.Focus();

            // Shake animation
            double orig = Left;
            // Six 45 ms ticks offset the window +7, -7, +7 and so on from its starting Left, about
            // 270 ms in total, then restore it.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(45) };
            int count = 0;
            timer.Tick += (_, _) =>
            {
                Left = orig + (count % 2 == 0 ? 7 : -7);
                if (++count >= 6) { timer.Stop(); Left = orig; }
            };
            timer.Start();
        }
    }

    private void BtnEnter_Click(object sender, RoutedEventArgs e) => TryEnter();
    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

    private void PinBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Any key press clears the previous error state before Enter submits.
        ErrorMsg.Visibility   = Visibility.Collapsed;
        PinBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(26, 106, 191));
        if (e.Key == Key.Enter) TryEnter();
    }
}
