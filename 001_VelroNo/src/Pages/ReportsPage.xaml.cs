using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelroNo.Shared.Reports;
using VelroNo.Shared.Localization;
using VelroNo.Helpers;

namespace VelroNo.Pages
{
    public partial class ReportsPage : Page
    {
        /// <summary>
        /// The report on the page, which the export buttons write out; today's report until
        /// another is chosen.
        /// </summary>
        private ReportData? _data;

        public ReportsPage()
        {
            InitializeComponent();
            Loaded   += (_, __) => { if (_data == null) Show(ReportService.BuildToday); ApplyLanguage(); };
            LocalizationManager.LanguageChanged += ApplyLanguage;
            Unloaded += (_, __) => LocalizationManager.LanguageChanged -= ApplyLanguage;
        }

        private void ApplyLanguage()
        {
            FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            PageLocalizationHelper.Apply(this);
            // The figure labels come from the table, so they are built again in the new language.
            if (_data != null) ShowSummary(_data);
        }

        private void Show(Func<ReportData> build)
        {
            try
            {
                _data = build();
                ShowSummary(_data);
            }
            catch (Exception ex)
            {
                MessageBox.Show(LocalizationManager.Get("RepError") + ex.Message, "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ShowSummary(ReportData d)
        {
            Func<string, string> t = LocalizationManager.Get;
            string money(double v) => v.ToString("#,0.##") + " " + d.Currency;
            PeriodText.Text = d.PeriodLabel;
            SummaryList.ItemsSource = new[]
            {
                new { Label = t("RepVisits"),    Value = d.TotalVisits.ToString() },
                new { Label = t("RepPatients"),  Value = d.UniquePatients.ToString() },
                new { Label = t("RepBlood"),     Value = d.BloodVisits.ToString() },
                new { Label = t("RepUrine"),     Value = d.UrineVisits.ToString() },
                new { Label = t("RepStool"),     Value = d.StoolVisits.ToString() },
                new { Label = t("RepTests"),     Value = d.TotalTests.ToString() },
                new { Label = t("RepAbnormal"),  Value = d.AbnormalResults.ToString() },
                new { Label = t("RepInvoices"),  Value = d.InvoiceCount.ToString() },
                new { Label = t("RepGross"),     Value = money(d.TotalBeforeDiscount) },
                new { Label = t("RepDiscount"),  Value = money(d.TotalDiscount) },
                new { Label = t("RepDue"),       Value = money(d.TotalDue) },
                new { Label = t("RepPaid"),      Value = money(d.TotalPaid) },
                new { Label = t("RepRemaining"), Value = money(d.TotalRemaining) },
            };
            TopTestsGrid.ItemsSource = d.TopTests.Select(x => new { x.Test, x.Count }).ToList();
        }

        private void BtnToday_Click(object sender, RoutedEventArgs e) => Show(ReportService.BuildToday);

        private void BtnMonth_Click(object sender, RoutedEventArgs e) => Show(ReportService.BuildThisMonth);

        private void BtnRange_Click(object sender, RoutedEventArgs e)
        {
            if (FromDate.SelectedDate is not DateTime from || ToDate.SelectedDate is not DateTime to)
            {
                MessageBox.Show(LocalizationManager.Get("RepPickDates"), "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Show(() => ReportService.BuildRange(from, to));
        }

        // -- التصدير: كل خدمة تعيد مسار الملف الذي كتبته --
        private void Export(Func<ReportData, string> write)
        {
            if (_data == null) return;
            try
            {
                string path = write(_data);
                MessageBox.Show(LocalizationManager.Get("RepSavedTo") + "\n" + path, "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(LocalizationManager.Get("RepError") + ex.Message, "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnPdf_Click(object sender, RoutedEventArgs e) => Export(d => new ReportPdfService().BuildReport(d));

        private void BtnExcel_Click(object sender, RoutedEventArgs e) => Export(ExcelReportService.Export);

        private void BtnCsv_Click(object sender, RoutedEventArgs e) => Export(ReportService.ExportCsv);
    }
}
