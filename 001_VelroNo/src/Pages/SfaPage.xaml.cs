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

namespace VelroNo.Pages
{
    public partial class SfaPage : Page
    {
        private readonly DatabaseService _db  = new();
        private readonly PdfService      _pdf = new();

        // صف تحليل: التحليل ودالة تقرأ حقل نتيجته عند الحفظ.
        private readonly List<(TestConfig Test, Func<string> GetValue)> _rows = new();
        /// <summary>
        /// Identifies the test set the rows were last built from, as on the blood page; a change in
        /// the catalogue rebuilds them.
        /// </summary>
        private string _loadedSignature = string.Empty;

        // الحقول التي يملؤها MainWindow.NavigateToWithPatient عند الدخول من قائمة الانتظار
        public TextBox  PatientName   => Fields.PatientName;
        public TextBox  PatientAge    => Fields.PatientAge;
        public ComboBox PatientGender => Fields.PatientGender;
        public TextBox  PatientPhone  => Fields.PatientPhone;

        public SfaPage()
        {
            InitializeComponent();
            LoadTests();
            IsVisibleChanged += (_, __) => { if (IsVisible) LoadTests(); };
            Loaded   += (_, __) => { ApplyLanguage(); LocalizationManager.LanguageChanged += ApplyLanguage; };
            Unloaded += (_, __) => LocalizationManager.LanguageChanged -= ApplyLanguage;
        }

        // -- ترجمة الصفحة حسب اللغة الحالية --
        private void ApplyLanguage()
        {
            FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            PageLocalizationHelper.Apply(this);
            Fields.TranslateCombos();
        }

        // -- تحاليل فئة SFA (التي تتركها صفحة الدم) --
        private void LoadTests()
        {
            var tests = _db.GetAllTests().Where(t => t.Category == "SFA").ToList();
            string signature = _db.GetTestsVersion() + "|" + string.Join(",", tests.Select(t => t.Id));
            if (signature == _loadedSignature) return;

            _loadedSignature = signature;
            TestsPanel.Children.Clear();
            _rows.Clear();
            foreach (var group in tests.GroupBy(t => t.SubGroup))
            {
                TestsPanel.Children.Add(new TextBlock
                {
                    Text = group.Key, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4)
                });
                foreach (var test in group)
                    AddRow(test);
            }
        }

        // -- صف واحد: اسم التحليل + حقل النتيجة + المرجع + الوحدة --
        private void AddRow(TestConfig test)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });   // اسم
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });   // النتيجة
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });   // المرجع
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });    // الوحدة

            // As on the blood page: a plain box for a numeric test, an editable combo (the expected
            // text offered, any other text typed) for the others.
            FrameworkElement input;
            Func<string> getValue;
            if (test.TestType == TestTypes.Numeric)
            {
                var tb = new TextBox { Width = 130, FlowDirection = FlowDirection.LeftToRight };
                input = tb;
                getValue = () => tb.Text;
            }
            else
            {
                var cb = new ComboBox { Width = 130, IsEditable = true, FlowDirection = FlowDirection.LeftToRight };
                if (test.NormalText.Length > 0)
                    cb.Items.Add(test.NormalText);
                input = cb;
                getValue = () => cb.Text;
            }

            var cells = new FrameworkElement[]
            {
                new TextBlock { Text = test.Name, VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight },
                input,
                new TextBlock { Text = test.NormalRangeDisplay, VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight },
                new TextBlock { Text = test.Unit, VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight }
            };
            for (int i = 0; i < cells.Length; i++)
            {
                Grid.SetColumn(cells[i], i);
                row.Children.Add(cells[i]);
            }

            TestsPanel.Children.Add(row);
            _rows.Add((test, getValue));
        }

        // -- زر الحفظ والطباعة --
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var p = Fields.Read();
            if (p == null) return;

            // Tests left blank are neither saved nor printed.
            var filled = _rows
                .Select(r => (test: r.Test, value: r.GetValue().Trim()))
                .Where(x => x.value.Length > 0)
                .ToList();
            if (filled.Count == 0)
            {
                MessageBox.Show(LocalizationManager.Get("AnEnterOneResult"), "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var patient   = _db.GetOrCreatePatient(p.Name, p.Age, p.Gender, p.Phone, p.Doctor, p.AgeUnit);
                var visit     = _db.AddVisit(patient.Id, VisitTypes.Sfa);
                var allRanges = _db.GetAllRanges();
                int ageYears  = Patient.AgeToYears(p.Age, p.AgeUnit);

                // Flagged as on the blood page: the range for the gender and age in years for a
                // numeric test, the expected text for the others.
                var results = filled.Select(x => new Result
                {
                    VisitId     = visit.Id,
                    TestId      = x.test.Id,
                    ResultValue = x.value,
                    IsAbnormal  = ResultEvaluator.Evaluate(x.test, RangeResolver.Resolve(x.test, allRanges, p.Gender, ageYears), x.value)
                }).ToList();

                _db.AddResults(results);
                _db.LogAction(ActionTypes.Add,
                    $"اضافة زيارة SFA رقم {visit.Id} للمريض {p.Name} ({Patient.FormatAge(p.Age, p.AgeUnit)}) بعدد {filled.Count} تحليل");
                _pdf.PrintBloodReport(visit.Id, p.Name, visit.VisitDate, p.Age, p.Gender,
                    _db.GetResultsByVisit(visit.Id), true, p.AgeUnit);

                // Rebuilding the rows empties every result box.
                _loadedSignature = string.Empty;
                LoadTests();
                Fields.Clear(p.Name);
                MessageBox.Show(LocalizationManager.Get("AnSaved"), "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(LocalizationManager.Get("AnSaveError") + ex.Message, "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
