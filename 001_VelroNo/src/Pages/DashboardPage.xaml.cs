using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelroNo.Shared.Database;
using VelroNo.Shared.Models;
using VelroNo.Shared.Localization;
using VelroNo.Helpers;

namespace VelroNo.Pages
{
    /// <summary>
    /// الصفحة الرئيسية: أرقام اليوم والشهر، رسم الزيارات، آخر الزيارات، ومربع لكل صفحة.
    /// </summary>
    public partial class DashboardPage : Page
    {
        private readonly DatabaseService _db = new();

        /// <summary>Height in pixels of the tallest bar in a chart.</summary>
        private const double MaxBarHeight = 120;

        public DashboardPage()
        {
            InitializeComponent();
            // The figures are read again every time the page is shown, e.g. on coming back home.
            IsVisibleChanged += (_, __) => { if (IsVisible) Refresh(); };
            Loaded   += (_, __) => ApplyLanguage();
            LocalizationManager.LanguageChanged += ApplyLanguage;
            Unloaded += (_, __) => LocalizationManager.LanguageChanged -= ApplyLanguage;
        }

        private void ApplyLanguage()
        {
            FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            PageLocalizationHelper.Apply(this);
        }

        private void Refresh()
        {
            try
            {
                string currency = _db.GetSetting(SettingKeys.Currency, "IQD");
                TodayVisitsText.Text = _db.GetTodayVisitsCount().ToString();
                MonthVisitsText.Text = _db.GetMonthVisitsCount().ToString();
                AbnormalText.Text    = _db.GetAbnormalResultsCount().ToString();
                TodayIncomeText.Text = _db.GetTodayIncome().ToString("#,0.##") + " " + currency;
                MonthIncomeText.Text = _db.GetMonthIncome().ToString("#,0.##") + " " + currency;
                DailyChart.ItemsSource   = Bars(_db.GetDailyVisitCounts(7));
                MonthlyChart.ItemsSource = Bars(_db.GetMonthlyVisitCounts(6));
                RecentGrid.ItemsSource   = _db.GetRecentVisits(10);
            }
            catch (Exception ex)
            {
                MessageBox.Show(LocalizationManager.Get("DashLoadError") + ex.Message, "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // -- أعمدة الرسم: الارتفاع نسبةً لأكبر عدد، وعمود الصفر يبقى بارتفاع صغير ليظهر --
        private static List<object> Bars(List<(string Label, int Count)> counts)
        {
            int max = Math.Max(1, counts.Max(c => c.Count));
            return counts.Select(c => (object)new
            {
                c.Label,
                c.Count,
                Height = Math.Max(2, MaxBarHeight * c.Count / max)
            }).ToList();
        }

        // -- كل مربع يحمل مفتاح صفحته في Tag --
        private void Tile_Click(object sender, RoutedEventArgs e)
            => ((MainWindow)Application.Current.MainWindow).NavigateTo((string)((Button)sender).Tag);
    }
}
