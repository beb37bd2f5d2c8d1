/*
 * Shows the shared WaitingQueue in a window that acts as a dropdown. PositionUnder places it below
 * a target element with their right edges aligned, and the window closes itself when it loses
 * activation unless the application has more than two windows open. Refresh rebuilds one row per
 * queued patient, with name, visit-type badge, optional test names, and enter and delete buttons
 * keyed by patient Id in Tag. Enter closes the window and passes the patient to MainWindow. Delete
 * confirms, removes the patient, updates the main badge and redraws. Add-new closes the window,
 * then opens AddToQueueWindow owned by the main window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelroNo.Shared.Database;
using VelroNo.Shared.Models;
using VelroNo.Pages;

namespace VelroNo.Windows
{
    public partial class WaitingQueueWindow : Window
    {
        private readonly DatabaseService _db = new();

        public WaitingQueueWindow()
        {
            InitializeComponent();
            // Deactivation closes the window as a click-away dropdown would, but it stays open
            // while more than two application windows exist, for example the main window, this one
            // and another open window.
            Deactivated += (s, e) => {
                if (System.Windows.Application.Current.Windows.Count > 2) return;
                Close();
            };
        }

        /// <summary>
        /// Call this once the target is on screen and before showing the window, because the
        /// target's screen point and actual size are read at call time.
        /// </summary>
        public void PositionUnder(UIElement target)
        {
            // Screen position of target in physical pixels
            var pt = target.PointToScreen(new Point(0, 0));
            // Divide by DPI scale to get DIPs
            var source = PresentationSource.FromVisual(target);
            double scaleX = 1.0, scaleY = 1.0;
            // Without a presentation source the scale stays 1.0, so device pixels are used
            // unchanged as DIPs.
            if (source?.CompositionTarget != null)
            {
                // M11 and M22 are the device transform's X and Y scale factors; at 150% scaling, a
                // screen X of 1500 pixels becomes 1000 DIPs.
                scaleX = source.CompositionTarget.TransformToDevice.M11;
                scaleY = source.CompositionTarget.TransformToDevice.M22;
            }
            double screenX = pt.X / scaleX;
            double screenY = pt.Y / scaleY;
            // A target that is not a FrameworkElement has no ActualHeight or ActualWidth, so fixed
            // guesses of 32 and 120 are used.
            double targetH = target is FrameworkElement fe ? fe.ActualHeight : 32;
            double targetW = target is FrameworkElement fe2 ? fe2.ActualWidth : 120;

            // Position: below the button, right-aligned (dropdown appears to the left)
            Left = screenX + targetW - Width;
            // The left edge is the target's right edge minus this window's Width. For example,
            // with screenX 1000, targetW 120 and Width 300, Left is 820. Top sits 4 DIPs below the
            // target's bottom edge. This relies on Width being a set number, because an auto (NaN)
            // Width would make Left NaN.
            Top  = screenY + targetH + 4;
        }

        public void Refresh()
        {
            // Rows are cleared first so each call redraws the current queue contents without
            // duplicating rows.
            WaitingList.Children.Clear();
            var patients = WaitingQueue.All;

            // When the queue is empty, the list is hidden and the empty message is shown instead
            // of building rows.
            if (patients.Count == 0)
            {
                EmptyText.Visibility    = Visibility.Visible;
                WaitingList.Visibility  = Visibility.Collapsed;
                CountText.Text          = "فارغة";
                return;
            }

            EmptyText.Visibility   = Visibility.Collapsed;
            WaitingList.Visibility = Visibility.Visible;
            CountText.Text         = $"{patients.Count} في الانتظار";

            foreach (var p in patients)
                WaitingList.Children.Add(BuildRow(p));
        }

        private UIElement BuildRow(WaitingPatient p)
        {
            var row = new Grid { Margin = new Thickness(0) };
            // The first column stretches for the name and details, and the two auto columns hold
            // the action buttons at the row's end.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new System.Windows.Controls.StackPanel
            { Margin = new Thickness(14,8,8,8), FlowDirection = FlowDirection.RightToLeft };
            info.Children.Add(new TextBlock
            { Text = p.Name, FontSize = 13, FontWeight = FontWeights.Bold,
              Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(26,42,58)) });

            var sub = new System.Windows.Controls.StackPanel
            { Orientation = Orientation.Horizontal, Margin = new Thickness(0,2,0,0) };
            var vb = new Border
            { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(234,243,252)),
              CornerRadius = new CornerRadius(3), Padding = new Thickness(5,1,5,1),
              Margin = new Thickness(0,0,6,0) };
            vb.Child = new TextBlock
            { Text = p.VisitTypeAr, FontSize = 10, FontWeight = FontWeights.Bold,
              Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(26,106,191)) };
            sub.Children.Add(vb);
            // The test-name line is added only when the patient has tests, joined with " | ".
            if (p.TestNames.Count > 0)
            sub.Children.Add(new TextBlock
            { Text = string.Join(" | ", p.TestNames), FontSize = 10,
              Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(90,122,154)) });
            info.Children.Add(sub);
            Grid.SetColumn(info, 0);
            row.Children.Add(info);

            // The button's Tag carries the patient Id, which BtnEnter_Click and BtnDelete_Click
            // read back as an int.
            var enterBtn = new Button
            { Content = "إدخال ▶", Tag = p.Id, FontSize = 11,
              Padding = new Thickness(10,5,10,5), Margin = new Thickness(0,8,6,8),
              Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(39,174,96)),
              Foreground = System.Windows.Media.Brushes.White,
              BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
            enterBtn.Click += BtnEnter_Click;
            Grid.SetColumn(enterBtn, 1);
            row.Children.Add(enterBtn);

            var delBtn = new Button
            { Content = "حذف", Tag = p.Id, FontSize = 11,
              Padding = new Thickness(10,5,10,5), Margin = new Thickness(0,8,10,8),
              Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(231,76,60)),
              Foreground = System.Windows.Media.Brushes.White,
              BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
            delBtn.Click += BtnDelete_Click;
            Grid.SetColumn(delBtn, 2);
            row.Children.Add(delBtn);

            // The bottom-only border draws a thin separator under each row.
            return new Border
            {
                Child = row,
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(238,244,251)),
                BorderThickness = new Thickness(0,0,0,1)
            };
        }

        private void BtnEnter_Click(object sender, RoutedEventArgs e)
        {
            // The click is ignored unless it came from a Button whose Tag holds an int Id.
            if ((sender as Button)?.Tag is not int id) return;
            // A fresh lookup guards against a patient who left the queue after the row was drawn.
            var p = WaitingQueue.GetById(id);
            if (p == null) return;
            // Closing first means the navigation in the main window is not covered by this
            // floating window.
            Close();
            if (System.Windows.Application.Current.MainWindow is MainWindow mw)
                mw.NavigateToWithPatient(p);
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not int id) return;
            var p = WaitingQueue.GetById(id);
            if (p == null) return;
            // Only an explicit Yes goes on to remove the patient.
            if (MessageBox.Show($"حذف {p.Name} من قائمة الانتظار؟",
                "VelroNo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Removal is followed by a badge update on the main window and a redraw here, so both
            // show the same queue.
            WaitingQueue.Remove(id);
            if (System.Windows.Application.Current.MainWindow is MainWindow mw)
                mw.RefreshQueueBadge();
            Refresh();
        }

        private void BtnAddNew_Click(object sender, RoutedEventArgs e)
        {
            Close();
            // Open from the MAIN window — not from this floating window
            // Parent must be the main window (visible, stable)
            var addWin = new AddToQueueWindow
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            // ShowDialog blocks until the add window closes, so the badge refresh below reflects
            // any patient that was added.
            addWin.ShowDialog();
            // After closing, refresh badge on main window
            if (System.Windows.Application.Current.MainWindow is MainWindow mw)
                mw.RefreshQueueBadge();
        }
    }
}
