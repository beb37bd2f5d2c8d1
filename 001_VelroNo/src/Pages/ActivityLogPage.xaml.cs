/*
 * Shows activity log entries in a grid and rebuilds the rows each time the page becomes visible,
 * the language changes, the filter changes or the refresh button is clicked. LoadLog maps the
 * filter box's selected index into Filters, reads the matching entries through DatabaseService,
 * and turns each one into a LogRow with display-ready text and brushes. The page subscribes to the
 * static LanguageChanged event in its constructor and detaches on Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelroNo.Shared.Database;
using VelroNo.Shared.Localization;
using VelroNo.Shared.Models;
using VelroNo.Helpers;

namespace VelroNo.Pages
{
    public partial class ActivityLogPage : Page
    {
        /// <summary>
        /// Each page instance owns its own DatabaseService, and only LoadLog reads from it.
        /// </summary>
        private readonly DatabaseService _db = new();

        // ترتيب عناصر التصفية: الكل ثم أنواع العمليات كما تُخزن.
        private static readonly string?[] Filters =
            { null, ActionTypes.Add, ActionTypes.Edit, ActionTypes.Delete, ActionTypes.Backup };

        public ActivityLogPage()
        {
            InitializeComponent();
            // The log is read again every time the page is shown, so new entries appear.
            IsVisibleChanged += (_, __) => { if (IsVisible) LoadLog(); };
            Loaded   += (_, __) => ApplyLanguage();
            // LanguageChanged is static, so this subscription would outlive the page if it were
            // not removed on the next line.
            LocalizationManager.LanguageChanged += ApplyLanguage;
            Unloaded += (_, __) => LocalizationManager.LanguageChanged -= ApplyLanguage;
        }

        private void ApplyLanguage()
        {
            // Flow direction follows the current language, so a right-to-left language mirrors the
            // whole page.
            FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            PageLocalizationHelper.Apply(this);
            // The type column is built from the table, so the rows are made again in the new language.
            LoadLog();
        }

        private void LoadLog()
        {
            // SelectionChanged fires while InitializeComponent selects the first item, before the grid exists.
            if (LogGrid == null) return;
            try
            {
                // SelectedIndex is -1 when nothing is selected, and Math.Max turns that into 0,
                // which is the null (all) filter; index 3 picks ActionTypes.Delete.
                var filter = Filters[Math.Max(0, FilterBox.SelectedIndex)];
                // Row numbers come from the zero-based Select index plus one, so they follow the
                // order GetActivityLog returns. ToList builds the rows and brushes once instead of
                // on every enumeration by the grid.
                LogGrid.ItemsSource = _db.GetActivityLog(filter).Select((a, i) =>
                {
                    var (bg, fg) = RowColors(a.ActionType);
                    // The time uses a 12-hour clock with the culture's AM/PM designator, so 14:05
                    // shows as 02:05 followed by the PM marker.
                    return new LogRow
                    {
                        Index          = i + 1,
                        TimeText       = a.Timestamp.ToString("yyyy-MM-dd  hh:mm tt"),
                        ActionType     = a.ActionType,
                        ActionTypeText = TypeText(a.ActionType),
                        Description    = a.Description,
                        RowBg          = bg,
                        TextBrush      = fg
                    };
                }).ToList();
            }
            catch (Exception ex)
            {
                // On failure the grid keeps whatever ItemsSource it already had, and the message
                // is the localized prefix followed by the exception text.
                MessageBox.Show(LocalizationManager.Get("LogLoadError") + ex.Message, "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // An unknown type shows as stored.
        private static string TypeText(string type) => type switch
        {
            ActionTypes.Add    => LocalizationManager.Get("LogAdd"),
            ActionTypes.Edit   => LocalizationManager.Get("LogEdit"),
            ActionTypes.Delete => LocalizationManager.Get("LogDelete"),
            ActionTypes.Backup => LocalizationManager.Get("LogBackup"),
            _                  => type
        };

        // -- لون الصف حسب نوع العملية --
        private static (Brush bg, Brush fg) RowColors(string type) => type switch
        {
            ActionTypes.Add    => (new SolidColorBrush(Color.FromRgb(232, 248, 238)), new SolidColorBrush(Color.FromRgb(30, 110, 60))),
            ActionTypes.Edit   => (new SolidColorBrush(Color.FromRgb(255, 248, 225)), new SolidColorBrush(Color.FromRgb(140, 100, 0))),
            ActionTypes.Delete => (new SolidColorBrush(Color.FromRgb(253, 236, 234)), new SolidColorBrush(Color.FromRgb(170, 40, 30))),
            ActionTypes.Backup => (new SolidColorBrush(Color.FromRgb(232, 242, 252)), new SolidColorBrush(Color.FromRgb(26, 74, 138))),
            _                  => (Brushes.White, Brushes.Black)
        };

        private void FilterBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadLog();

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => LoadLog();
    }

    /// <summary>
    /// A flat display model bound by the grid; its White/Black brush defaults match the colors
    /// RowColors gives an unknown type.
    /// </summary>
    public class LogRow
    {
        public int Index { get; set; }
        public string TimeText { get; set; } = string.Empty;
        public string ActionType { get; set; } = string.Empty;
        public string ActionTypeText { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public Brush RowBg { get; set; } = Brushes.White;
        public Brush TextBrush { get; set; } = Brushes.Black;
    }
}
