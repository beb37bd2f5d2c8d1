/*
 * Shows the shared WaitingQueue as a popup list and rebuilds every row from scratch on each
 * Refresh, which the caller must invoke because the constructor does not fill it. Each row shows
 * the patient name, a visit-type badge, optional test names, and enter and delete buttons that
 * carry the patient Id in Tag. Enter closes the popup and hands the patient to MainWindow. Delete
 * asks for confirmation, removes the patient, updates the main window's badge and redraws the
 * list. Add-new closes the popup and opens AddToQueueWindow modally under the main window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelroNo.Shared.Database;
using VelroNo.Shared.Models;
using VelroNo.Pages;
using System.Windows.Media.Effects;

namespace VelroNo.Windows
{
    public partial class WaitingPopup : System.Windows.Controls.Primitives.Popup
    {
        private readonly DatabaseService _db = new();

        public WaitingPopup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clearing first keeps repeated calls from stacking duplicate rows, and the list is read
        /// again from WaitingQueue each time.
        /// </summary>
        public void Refresh()
        {
            WaitingList.Children.Clear();
            var patients = WaitingQueue.All;

            // An empty queue swaps the list for EmptyText and returns before any rows are built.
            if (patients.Count == 0)
            {
                EmptyText.Visibility  = Visibility.Visible;
                WaitingList.Visibility = Visibility.Collapsed;
                CountText.Text        = "فارغة";
                return;
            }

            EmptyText.Visibility   = Visibility.Collapsed;
            WaitingList.Visibility = Visibility.Visible;
            // With 3 patients the count label becomes "3" followed by the waiting label.
            CountText.Text         = patients.Count + " في الانتظار";

            foreach (var p in patients)
                WaitingList.Children.Add(BuildRow(p));
        }

        /// <summary>
        /// Column 0 takes all remaining width for the patient text, and columns 1 and 2 size to the
        /// enter and delete buttons.
        /// </summary>
        private UIElement BuildRow(WaitingPatient p)
        {
            var row = new Grid { Margin = new Thickness(0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The text block is forced right-to-left whatever the popup's direction.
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
            // The test line appears only when there are names; for example, "CBC" and "Glucose"
            // are shown as "CBC | Glucose".
            if (p.TestNames.Count > 0)
            sub.Children.Add(new TextBlock
            { Text = string.Join(" | ", p.TestNames), FontSize = 10,
              Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(90,122,154)) });
            info.Children.Add(sub);
            Grid.SetColumn(info, 0);
            row.Children.Add(info);

            // Tag holds the patient Id, and the click handlers read it back as an int rather than
            // holding the WaitingPatient object.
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

            // Only a bottom border is drawn, so it acts as a separator line between consecutive
            // rows.
            return new Border
            {
                Child = row,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(238,244,251)),
                BorderThickness = new Thickness(0,0,0,1)
            };
        }

        private void BtnEnter_Click(object sender, RoutedEventArgs e)
        {
            // This ignores the click when the sender is not a Button or its Tag is not an int.
            if ((sender as Button)?.Tag is not int id) return;
            // The patient is looked up again by Id because the queue may have changed since the
            // row was built; if the patient is missing, nothing happens.
            var p = WaitingQueue.GetById(id);
            if (p == null) return;
            // The popup is closed before navigation, so it is not left open over the patient page.
            IsOpen = false;
            if (Application.Current.MainWindow is MainWindow mw)
                mw.NavigateToWithPatient(p);
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not int id) return;
            var p = WaitingQueue.GetById(id);
            if (p == null) return;
            // Any answer other than Yes leaves the queue untouched.
            if (MessageBox.Show($"حذف {p.Name} من قائمة الانتظار؟",
                "VelroNo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // After removal, the main window's badge and this list are both brought up to date, so
            // they show the same count.
            WaitingQueue.Remove(id);
            if (Application.Current.MainWindow is MainWindow mw)
                mw.RefreshQueueBadge();
            Refresh();
        }

        private void BtnAddNew_Click(object sender, RoutedEventArgs e)
        {
            IsOpen = false;
            // ShowDialog blocks until the add window closes, so the badge refresh below sees any
            // patient that was added. The popup is already closed, so its own list is not redrawn.
            new AddToQueueWindow { Owner = Application.Current.MainWindow }.ShowDialog();
            if (Application.Current.MainWindow is MainWindow mw)
                mw.RefreshQueueBadge();
        }
    }
}
