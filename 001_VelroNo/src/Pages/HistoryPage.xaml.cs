using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelroNo.Shared.Database;
using VelroNo.Shared.Models;
using VelroNo.Shared.Pdf;
using VelroNo.Shared.Localization;
using VelroNo.Helpers;
using VelroNo.Windows;

namespace VelroNo.Pages
{
    /// <summary>
    /// أرشيف المرضى: البحث، الزيارات، النتائج، التعديل والحذف، وقت السحب، إعادة الطباعة، وتاريخ التحليل.
    /// </summary>
    public partial class HistoryPage : Page
    {
        private readonly DatabaseService _db  = new();
        private readonly PdfService      _pdf = new();

        public HistoryPage()
        {
            InitializeComponent();
            // The list is read again every time the page is shown, so patients saved meanwhile appear.
            IsVisibleChanged += (_, __) => { if (IsVisible) LoadPatients(); };
            Loaded   += (_, __) => ApplyLanguage();
            LocalizationManager.LanguageChanged += ApplyLanguage;
            Unloaded += (_, __) => LocalizationManager.LanguageChanged -= ApplyLanguage;
        }

        private void ApplyLanguage()
        {
            FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            PageLocalizationHelper.Apply(this);
        }

        private PatientSummary? SelectedPatient => PatientsGrid.SelectedItem as PatientSummary;
        private Visit?          SelectedVisit   => VisitsGrid.SelectedItem as Visit;

        // -- التحميل؛ كل قائمة تعيد اختيار العنصر السابق إن بقي --
        private void LoadPatients()
        {
            int keep = SelectedPatient?.Id ?? 0;
            var list = _db.GetPatientsSummary(SearchBox.Text);
            PatientsGrid.ItemsSource  = list;
            PatientsGrid.SelectedItem = list.FirstOrDefault(p => p.Id == keep);
        }

        private void LoadVisits(int keepVisitId = 0)
        {
            var p = SelectedPatient;
            var visits = p == null ? new List<Visit>() : _db.GetPatientVisits(p.Id);
            VisitsGrid.ItemsSource  = visits;
            VisitsGrid.SelectedItem = visits.FirstOrDefault(v => v.Id == keepVisitId);
            TestBox.ItemsSource     = p == null ? null : _db.GetPatientTests(p.Id);
            LoadTestHistory();
        }

        private void LoadResults()
        {
            var v = SelectedVisit;
            ResultsGrid.ItemsSource = v == null ? null : v.VisitType switch
            {
                VisitTypes.Urine => FieldRows(_db.GetUrineResult(v.Id)),
                VisitTypes.Stool => FieldRows(_db.GetStoolResult(v.Id)),
                _                => BloodRows(v)
            };
        }

        private List<ArchiveResultRow> BloodRows(Visit v)
        {
            var ranges = _db.GetAllRanges();
            return _db.GetResultsByVisit(v.Id).Select(r => new ArchiveResultRow
            {
                Name   = r.TestConfig.Name,
                Value  = r.ResultValue,
                Flag   = FlagText(r.IsAbnormal),
                Unit   = r.TestConfig.Unit,
                Range  = r.TestConfig.TestType == TestTypes.Numeric ? RangeFor(r.TestConfig, v.Patient, ranges).Text : r.TestConfig.NormalText,
                Result = r
            }).ToList();
        }

        // The urine and stool findings: one row per text field, named by its property, which the edit sets.
        private static List<ArchiveResultRow> FieldRows(object? row) => row == null ? new() :
            row.GetType().GetProperties().Where(p => p.PropertyType == typeof(string))
               .Select(p => new ArchiveResultRow { Name = p.Name, Value = (string?)p.GetValue(row) ?? "" }).ToList();

        // The range is chosen by gender and age in years, as on the blood page.
        private static EffectiveRange RangeFor(TestConfig test, Patient p, List<TestRange> ranges)
            => RangeResolver.Resolve(test, ranges, p.Gender, Patient.AgeToYears(p.Age, p.AgeUnit));

        private static string FlagText(int flag) => flag switch
        {
            AbnormalFlags.High     => "↑",
            AbnormalFlags.Low      => "↓",
            AbnormalFlags.Abnormal => "!",
            _                      => ""
        };

        private void LoadTestHistory()
        {
            if (SelectedPatient is not { } p || TestBox.SelectedItem is not TestConfig t)
            {
                TestHistoryList.ItemsSource = null;
                return;
            }
            TestHistoryList.ItemsSource = _db.GetTestHistory(p.Id, t.Id)
                .Select(h => $"{h.VisitDate:yyyy-MM-dd}    {h.ResultValue} {t.Unit} {FlagText(h.IsAbnormal)}")
                .ToList();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => LoadPatients();

        private void PatientsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadVisits();

        private void VisitsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SampleTimeBox.Text = SelectedVisit?.SampleTime?.ToString("HH:mm") ?? string.Empty;
            LoadResults();
        }

        private void TestBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadTestHistory();

        // -- رسائل --
        private static void Warn(string key) => MessageBox.Show(LocalizationManager.Get(key), "VelroNo",
            MessageBoxButton.OK, MessageBoxImage.Warning);

        private static bool Confirm(string text) => MessageBox.Show(text, "VelroNo",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        private static void ShowError(Exception ex) => MessageBox.Show(LocalizationManager.Get("HistError") + ex.Message,
            "VelroNo", MessageBoxButton.OK, MessageBoxImage.Error);

        // -- تعديل المريض --
        private void BtnEditPatient_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPatient is not { } s) { Warn("HistSelectPatient"); return; }
            var patient = _db.GetPatientById(s.Id);
            if (patient == null) return;
            var win = new EditPatientWindow(patient) { Owner = Application.Current.MainWindow };
            win.ShowDialog();
            if (!win.Saved) return;
            _db.LogAction(ActionTypes.Edit, $"تعديل بيانات المريض {patient.Name}");
            LoadPatients();
        }

        // -- حذف المريض مع زياراته ونتائجها وفواتيرها --
        private void BtnDeletePatient_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPatient is not { } s) { Warn("HistSelectPatient"); return; }
            if (!Confirm(LocalizationManager.Get("HistConfirmDeletePatient") + "\n" + s.Name)) return;
            try
            {
                _db.DeletePatient(s.Id);
                _db.LogAction(ActionTypes.Delete, $"حذف المريض {s.Name} مع {s.VisitsCount} زيارة");
                LoadPatients();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        // -- حذف الزيارة مع نتائجها وفاتورتها --
        private void BtnDeleteVisit_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedVisit is not { } v) { Warn("HistSelectVisit"); return; }
            if (!Confirm(LocalizationManager.Get("HistConfirmDeleteVisit") + "\n" + LocalizationManager.Get("DashVisitNo") + ": " + v.Id)) return;
            try
            {
                _db.DeleteVisit(v.Id);
                _db.LogAction(ActionTypes.Delete, $"حذف الزيارة رقم {v.Id} للمريض {v.Patient.Name}");
                // The patient's visit count changed too; reloading the patients reloads the visits.
                LoadPatients();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        // -- وقت سحب العينة: يوم الزيارة مع الوقت المكتوب، والحقل الفارغ يمسحه --
        private void BtnSampleTime_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedVisit is not { } v) { Warn("HistSelectVisit"); return; }
            DateTime? time = null;
            string raw = SampleTimeBox.Text.Trim();
            if (raw.Length > 0)
            {
                // A bare number parses as days, so anything of a day or more is refused.
                if (!TimeSpan.TryParse(raw, out var tod) || tod < TimeSpan.Zero || tod >= TimeSpan.FromDays(1))
                {
                    Warn("InvalidTime");
                    return;
                }
                time = v.VisitDate.Date.Add(tod);
            }
            try
            {
                _db.UpdateSampleTime(v.Id, time);
                _db.LogAction(ActionTypes.Edit, $"تعديل وقت سحب العينة للزيارة رقم {v.Id}");
                LoadVisits(v.Id);
            }
            catch (Exception ex) { ShowError(ex); }
        }

        // -- إعادة طباعة تقرير الزيارة --
        private void BtnPrintReport_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedVisit is not { } v) { Warn("HistSelectVisit"); return; }
            var p = v.Patient;
            try
            {
                switch (v.VisitType)
                {
                    case VisitTypes.Urine:
                        if (_db.GetUrineResult(v.Id) is { } u)
                            _pdf.PrintUrineReport(v.Id, p.Name, v.VisitDate, p.Age, p.Gender, u, p.AgeUnit);
                        else Warn("HistNoResults");
                        break;
                    case VisitTypes.Stool:
                        if (_db.GetStoolResult(v.Id) is { } s)
                            _pdf.PrintStoolReport(v.Id, p.Name, v.VisitDate, p.Age, p.Gender, s, p.AgeUnit);
                        else Warn("HistNoResults");
                        break;
                    default:
                        var results = _db.GetResultsByVisit(v.Id);
                        if (results.Count > 0)
                            _pdf.PrintBloodReport(v.Id, p.Name, v.VisitDate, p.Age, p.Gender, results, true, p.AgeUnit);
                        else Warn("HistNoResults");
                        break;
                }
            }
            catch (Exception ex) { ShowError(ex); }
        }

        // -- إعادة طباعة الفاتورة --
        private void BtnPrintInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedVisit is not { } v) { Warn("HistSelectVisit"); return; }
            var inv = _db.GetInvoiceByVisit(v.Id);
            if (inv == null) { Warn("HistNoInvoice"); return; }
            try
            {
                // The invoice keeps totals, not lines: the lines are the visit's priced tests when
                // they add up to the stored subtotal, otherwise one line for the whole visit.
                var items = _db.GetResultsByVisit(v.Id).Where(r => r.TestConfig.Price > 0)
                    .Select(r => new PdfService.InvoiceItem { Name = r.TestConfig.Name, Price = r.TestConfig.Price })
                    .ToList();
                if (Math.Abs(items.Sum(i => i.Price) - inv.Subtotal) > 0.001)
                    items = new() { new PdfService.InvoiceItem { Name = v.VisitType, Price = inv.Subtotal } };
                _pdf.PrintInvoice(v.Id, inv.PatientName, inv.CreatedAt, items, inv.Discount, inv.Paid,
                    _db.GetSetting(SettingKeys.Currency, "IQD"));
            }
            catch (Exception ex) { ShowError(ex); }
        }

        // -- تعديل النتيجة ثم تقييمها من جديد كما في صفحة الدم --
        private void BtnEditResult_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedVisit is { VisitType: VisitTypes.Urine or VisitTypes.Stool } fv
                && ResultsGrid.SelectedItem is ArchiveResultRow { Result: null } field)
            {
                EditFinding(fv, field);
                return;
            }
            if (SelectedVisit is not { } v || ResultsGrid.SelectedItem is not ArchiveResultRow { Result: { } r })
            {
                Warn("HistSelectResult");
                return;
            }
            var test  = r.TestConfig;
            var range = RangeFor(test, v.Patient, _db.GetAllRanges());
            bool numeric = test.TestType == TestTypes.Numeric;
            var win = new EditResultWindow(test.Name, r.ResultValue, numeric ? range.Text : test.NormalText)
            {
                Owner = Application.Current.MainWindow
            };
            if (win.ShowDialog() != true) return;
            try
            {
                int flag = ResultEvaluator.Evaluate(test, range, win.NewValue);
                _db.UpdateResult(r.Id, win.NewValue, flag);
                _db.LogAction(ActionTypes.Edit,
                    $"تعديل نتيجة {test.Name} في الزيارة رقم {v.Id} للمريض {v.Patient.Name}: {r.ResultValue} ← {win.NewValue}");
                LoadResults();
                LoadTestHistory();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        // -- تعديل حقل من نتيجة البول أو البراز --
        private void EditFinding(Visit v, ArchiveResultRow row)
        {
            var win = new EditResultWindow(row.Name, row.Value, string.Empty) { Owner = Application.Current.MainWindow };
            if (win.ShowDialog() != true) return;
            try
            {
                object? finding = v.VisitType == VisitTypes.Urine ? _db.GetUrineResult(v.Id) : _db.GetStoolResult(v.Id);
                finding?.GetType().GetProperty(row.Name)?.SetValue(finding, win.NewValue);
                if (finding is UrineResult u) _db.UpdateUrineResult(u);
                else if (finding is StoolResult s) _db.UpdateStoolResult(s);
                _db.LogAction(ActionTypes.Edit,
                    $"تعديل نتيجة {row.Name} في الزيارة رقم {v.Id} للمريض {v.Patient.Name}: {row.Value} ← {win.NewValue}");
                LoadResults();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        // -- حذف النتيجة --
        private void BtnDeleteResult_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedVisit is not { } v || ResultsGrid.SelectedItem is not ArchiveResultRow { Result: { } r })
            {
                Warn("HistSelectResult");
                return;
            }
            if (!Confirm(LocalizationManager.Get("HistConfirmDeleteResult") + "\n" + r.TestConfig.Name)) return;
            try
            {
                _db.DeleteResult(r.Id);
                _db.LogAction(ActionTypes.Delete,
                    $"حذف نتيجة {r.TestConfig.Name} من الزيارة رقم {v.Id} للمريض {v.Patient.Name}");
                LoadResults();
                // The patient may no longer have this test at all.
                TestBox.ItemsSource = _db.GetPatientTests(v.PatientId);
                LoadTestHistory();
            }
            catch (Exception ex) { ShowError(ex); }
        }
    }

    /// <summary>
    /// One row of the archive's results table; Result is set for a stored test result only, not for
    /// a urine or stool finding.
    /// </summary>
    public class ArchiveResultRow
    {
        public string Name  { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Flag  { get; set; } = string.Empty;
        public string Unit  { get; set; } = string.Empty;
        public string Range { get; set; } = string.Empty;
        public Result? Result { get; set; }
    }
}
