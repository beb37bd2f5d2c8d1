using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VelroNo.Shared.Database;
using VelroNo.Shared.Models;
using VelroNo.Shared.Pdf;
using VelroNo.Shared.Localization;
using VelroNo.Helpers;
using VelroNo.Windows;

namespace VelroNo.Pages
{
    public partial class SettingsPage : Page
    {
        private readonly DatabaseService _db = new();

        // القيم المخزنة لكل قائمة بترتيب عناصرها؛ النص الظاهر يترجم للعرض فقط.
        private static readonly string[] HeaderModes    = { "program", "preprinted" };
        private static readonly string[] PrintOutputs   = { "preview", "direct" };
        private static readonly string[] TestTypeValues = { TestTypes.Numeric, TestTypes.Text };
        private static readonly string[] Genders        = { "", "ذكر", "أنثى" };

        public SettingsPage()
        {
            InitializeComponent();
            LoadSettings();
            LoadTests();
            // MainWindow keeps this page: the handler goes on each time it is shown, off when it is left.
            Loaded   += (_, __) => { ApplyLanguage(); LocalizationManager.LanguageChanged += ApplyLanguage; };
            Unloaded += (_, __) => LocalizationManager.LanguageChanged -= ApplyLanguage;
        }

        // -- ترجمة الصفحة حسب اللغة الحالية --
        private void ApplyLanguage()
        {
            FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            PageLocalizationHelper.Apply(this);
            LanguageCombo.SelectedIndex = LocalizationManager.IsLTR ? 1 : 0;

            // The conditions are stored as English tags; the list shows them in the current language,
            // the first item standing for any condition.
            int c = ConditionCombo.SelectedIndex;
            ConditionCombo.ItemsSource = new[] { LocalizationManager.Get("SetAnyCondition") }
                .Concat(PhysioConditions.All.Select(x => LocalizationManager.IsLTR ? x : PhysioConditions.ArabicName(x)))
                .ToList();
            ConditionCombo.SelectedIndex = Math.Max(0, c);
            // The range counts carry localized text, so the list is rebuilt.
            LoadRangeTests();
        }

        // ===== إعدادات المختبر والطباعة =====
        private void LoadSettings()
        {
            LabNameBox.Text      = _db.GetSetting(SettingKeys.LabName);
            LabAddressBox.Text   = _db.GetSetting(SettingKeys.LabAddress);
            LabPhoneBox.Text     = _db.GetSetting(SettingKeys.LabPhone);
            LabSpecialtyBox.Text = _db.GetSetting(SettingKeys.LabSpecialty);
            LogoPathBox.Text     = _db.GetSetting(SettingKeys.LogoPath);
            TemplatePdfBox.Text  = _db.GetSetting(SettingKeys.TemplatePdfPath);
            HeaderMmBox.Text     = _db.GetSetting(SettingKeys.HeaderMm, "30");
            FooterMmBox.Text     = _db.GetSetting(SettingKeys.FooterMm, "20");
            CurrencyBox.Text     = _db.GetSetting(SettingKeys.Currency, "IQD");
            CumulativeCheck.IsChecked = _db.GetSetting(SettingKeys.ShowCumulative, "yes") == "yes";

            // Same defaults as PdfService: template 1, program header, preview.
            TemplateCombo.SelectedIndex = int.TryParse(_db.GetSetting(SettingKeys.ReportTemplate, "1"), out int t)
                && t >= 1 && t <= 4 ? t - 1 : 0;
            HeaderModeCombo.SelectedIndex  = Math.Max(0, Array.IndexOf(HeaderModes, _db.GetSetting(SettingKeys.HeaderMode, "program")));
            PrintOutputCombo.SelectedIndex = Math.Max(0, Array.IndexOf(PrintOutputs, _db.GetSetting(SettingKeys.PrintOutput, "preview")));

            // The first item is the default printer, stored as an empty name.
            string printer = _db.GetSetting(SettingKeys.PrinterName);
            PrinterCombo.Items.Add(new ComboBoxItem { Content = "الطابعة الافتراضية" });
            foreach (var p in PdfService.GetInstalledPrinters())
                PrinterCombo.Items.Add(new ComboBoxItem { Content = p, IsSelected = p == printer });
            if (PrinterCombo.SelectedIndex < 0) PrinterCombo.SelectedIndex = 0;
        }

        private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _db.SetSetting(SettingKeys.LabName,         LabNameBox.Text.Trim());
                _db.SetSetting(SettingKeys.LabAddress,      LabAddressBox.Text.Trim());
                _db.SetSetting(SettingKeys.LabPhone,        LabPhoneBox.Text.Trim());
                _db.SetSetting(SettingKeys.LabSpecialty,    LabSpecialtyBox.Text.Trim());
                _db.SetSetting(SettingKeys.LogoPath,        LogoPathBox.Text.Trim());
                _db.SetSetting(SettingKeys.ReportTemplate,  (TemplateCombo.SelectedIndex + 1).ToString());
                _db.SetSetting(SettingKeys.TemplatePdfPath, TemplatePdfBox.Text.Trim());
                _db.SetSetting(SettingKeys.HeaderMode,      HeaderModes[Math.Max(0, HeaderModeCombo.SelectedIndex)]);
                _db.SetSetting(SettingKeys.HeaderMm,        HeaderMmBox.Text.Trim());
                _db.SetSetting(SettingKeys.FooterMm,        FooterMmBox.Text.Trim());
                _db.SetSetting(SettingKeys.PrintOutput,     PrintOutputs[Math.Max(0, PrintOutputCombo.SelectedIndex)]);
                _db.SetSetting(SettingKeys.PrinterName,
                    PrinterCombo.SelectedIndex > 0 ? (string)((ComboBoxItem)PrinterCombo.SelectedItem).Content : "");
                _db.SetSetting(SettingKeys.ShowCumulative,  CumulativeCheck.IsChecked == true ? "yes" : "no");
                _db.SetSetting(SettingKeys.Currency,        CurrencyBox.Text.Trim());
                _db.LogAction(ActionTypes.Edit, "تعديل إعدادات المختبر والطباعة");
                Info(LocalizationManager.Get("SetSaved"));
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void BtnBrowseLogo_Click(object sender, RoutedEventArgs e)
            => Browse(LogoPathBox, "Images|*.png;*.jpg;*.jpeg;*.bmp");

        private void BtnBrowseTemplate_Click(object sender, RoutedEventArgs e)
            => Browse(TemplatePdfBox, "PDF|*.pdf");

        private static void Browse(TextBox box, string filter)
        {
            var dlg = new OpenFileDialog { Filter = filter };
            if (dlg.ShowDialog() == true) box.Text = dlg.FileName;
        }

        // ===== رمز PIN، اللغة، حول البرنامج =====
        private void BtnChangePin_Click(object sender, RoutedEventArgs e)
            => new ChangePinWindow { Owner = Window.GetWindow(this) }.ShowDialog();

        private void BtnAbout_Click(object sender, RoutedEventArgs e)
            => new AboutWindow { Owner = Window.GetWindow(this) }.ShowDialog();

        // Choosing the current language again changes nothing, so setting the index in ApplyLanguage
        // does not loop.
        private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => LocalizationManager.SetLanguage(LanguageCombo.SelectedIndex == 1 ? "en" : "ar");

        // ===== التحاليل =====
        private void LoadTests()
        {
            TestsGrid.ItemsSource     = _db.GetAllTests();
            CategoryCombo.ItemsSource = _db.GetDistinctCategories();
            LoadRangeTests();
        }

        private void CategoryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => SubGroupCombo.ItemsSource = CategoryCombo.SelectedItem is string c ? _db.GetSubGroups(c) : null;

        private void TestsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TestsGrid.SelectedItem is not TestConfig t) return;
            TestNameBox.Text   = t.Name;
            CategoryCombo.Text = t.Category;
            SubGroupCombo.Text = t.SubGroup;
            TestTypeCombo.SelectedIndex = t.TestType == TestTypes.Text ? 1 : 0;
            TestMinBox.Text    = t.RMin.ToString(CultureInfo.InvariantCulture);
            TestMaxBox.Text    = t.RMax.ToString(CultureInfo.InvariantCulture);
            NormalTextBox.Text = t.NormalText;
            UnitBox.Text       = t.Unit;
            PriceBox.Text      = t.Price.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null, after a message, when the name is empty or a number does not parse; an empty min,
        /// max or price counts as 0 (text tests have no range).
        /// </summary>
        private TestConfig? ReadTestForm(int id)
        {
            string name = TestNameBox.Text.Trim();
            if (name.Length == 0) { Warn(LocalizationManager.Get("SetTestNameRequired")); return null; }
            if (!TryNum(TestMinBox.Text, out double min, true) || !TryNum(TestMaxBox.Text, out double max, true)
                || !TryNum(PriceBox.Text, out double price, true))
            {
                Warn(LocalizationManager.Get("SetNotNumber"));
                return null;
            }
            return new TestConfig
            {
                Id = id, Name = name,
                Category   = CategoryCombo.Text.Trim(),
                SubGroup   = SubGroupCombo.Text.Trim(),
                TestType   = TestTypeValues[Math.Max(0, TestTypeCombo.SelectedIndex)],
                RMin = min, RMax = max,
                NormalText = NormalTextBox.Text.Trim(),
                Unit       = UnitBox.Text.Trim(),
                Price      = price
            };
        }

        private void BtnAddTest_Click(object sender, RoutedEventArgs e)
        {
            var t = ReadTestForm(0);
            if (t == null) return;
            try
            {
                _db.AddTest(t);
                _db.LogAction(ActionTypes.Add, $"اضافة تحليل {t.Name}");
                LoadTests();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void BtnEditTest_Click(object sender, RoutedEventArgs e)
        {
            if (TestsGrid.SelectedItem is not TestConfig sel) { Warn(LocalizationManager.Get("SetSelectTest")); return; }
            var t = ReadTestForm(sel.Id);
            if (t == null) return;
            try
            {
                _db.UpdateTest(t);
                _db.LogAction(ActionTypes.Edit, $"تعديل تحليل {t.Name}");
                LoadTests();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void BtnDeleteTest_Click(object sender, RoutedEventArgs e)
        {
            if (TestsGrid.SelectedItem is not TestConfig sel) { Warn(LocalizationManager.Get("SetSelectTest")); return; }
            if (!Confirm(LocalizationManager.Get("SetConfirmDeleteTest") + sel.Name)) return;
            try
            {
                _db.DeleteTest(sel.Id);
                _db.LogAction(ActionTypes.Delete, $"حذف تحليل {sel.Name}");
                LoadTests();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        // ===== النطاقات المرجعية =====
        private void LoadRangeTests()
        {
            var counts = _db.GetAllRanges().GroupBy(r => r.TestId).ToDictionary(g => g.Key, g => g.Count());
            // The chosen test stays chosen after the list is rebuilt, so its ranges stay in view.
            int? selected = (RangeTestsList.SelectedItem as RangeTestRow)?.Test.Id;
            var rows = _db.GetAllTests().Select(t => RangeTestRow.From(t, counts.GetValueOrDefault(t.Id))).ToList();
            RangeTestsList.ItemsSource  = rows;
            RangeTestsList.SelectedItem = rows.FirstOrDefault(r => r.Test.Id == selected);
        }

        private void RangeTestsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => RangesGrid.ItemsSource = RangeTestsList.SelectedItem is RangeTestRow row
                ? _db.GetRangesForTest(row.Test.Id) : null;

        private void RangesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RangesGrid.SelectedItem is not TestRange r) return;
            RangeGenderCombo.SelectedIndex = Math.Max(0, Array.IndexOf(Genders, r.Gender));
            AgeFromBox.Text   = r.AgeFrom.ToString();
            AgeToBox.Text     = r.AgeTo.ToString();
            ConditionCombo.SelectedIndex = Array.IndexOf(PhysioConditions.All, r.Condition) + 1;
            RangeMinBox.Text  = r.RMin.ToString(CultureInfo.InvariantCulture);
            RangeMaxBox.Text  = r.RMax.ToString(CultureInfo.InvariantCulture);
            RangeNoteBox.Text = r.Note;
        }

        /// <summary>Null, after a message, when an age, the min or the max is not a number.</summary>
        private TestRange? ReadRangeForm(int id, int testId)
        {
            if (!int.TryParse(AgeFromBox.Text.Trim(), out int from) || !int.TryParse(AgeToBox.Text.Trim(), out int to)
                || !TryNum(RangeMinBox.Text, out double min) || !TryNum(RangeMaxBox.Text, out double max))
            {
                Warn(LocalizationManager.Get("SetNotNumber"));
                return null;
            }
            return new TestRange
            {
                Id = id, TestId = testId,
                Gender    = Genders[Math.Max(0, RangeGenderCombo.SelectedIndex)],
                AgeFrom   = from, AgeTo = to,
                Condition = ConditionCombo.SelectedIndex > 0 ? PhysioConditions.All[ConditionCombo.SelectedIndex - 1] : "",
                RMin = min, RMax = max,
                Note      = RangeNoteBox.Text.Trim()
            };
        }

        private void BtnAddRange_Click(object sender, RoutedEventArgs e)
        {
            if (RangeTestsList.SelectedItem is not RangeTestRow row) { Warn(LocalizationManager.Get("SetSelectTest")); return; }
            var r = ReadRangeForm(0, row.Test.Id);
            if (r == null) return;
            try
            {
                _db.AddRange(r);
                _db.LogAction(ActionTypes.Add, $"اضافة نطاق مرجعي للتحليل {row.Name}");
                LoadRangeTests();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void BtnEditRange_Click(object sender, RoutedEventArgs e)
        {
            if (RangesGrid.SelectedItem is not TestRange sel) { Warn(LocalizationManager.Get("SetSelectRange")); return; }
            var r = ReadRangeForm(sel.Id, sel.TestId);
            if (r == null) return;
            try
            {
                _db.UpdateRange(r);
                _db.LogAction(ActionTypes.Edit, $"تعديل نطاق مرجعي رقم {sel.Id}");
                LoadRangeTests();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void BtnDeleteRange_Click(object sender, RoutedEventArgs e)
        {
            if (RangesGrid.SelectedItem is not TestRange sel) { Warn(LocalizationManager.Get("SetSelectRange")); return; }
            if (!Confirm(LocalizationManager.Get("SetConfirmDeleteRange"))) return;
            try
            {
                _db.DeleteRange(sel.Id);
                _db.LogAction(ActionTypes.Delete, $"حذف نطاق مرجعي رقم {sel.Id}");
                LoadRangeTests();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        // ===== مساعدات =====
        // Numbers are read with the invariant culture, as PdfService reads its settings.
        private static bool TryNum(string text, out double value, bool emptyIsZero = false)
        {
            value = 0;
            return (emptyIsZero && text.Trim().Length == 0)
                || double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static void Info(string text)
            => MessageBox.Show(text, "VelroNo", MessageBoxButton.OK, MessageBoxImage.Information);

        private static void Warn(string text)
            => MessageBox.Show(text, "VelroNo", MessageBoxButton.OK, MessageBoxImage.Warning);

        private static bool Confirm(string text)
            => MessageBox.Show(text, "VelroNo", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        private static void ShowError(Exception ex)
            => MessageBox.Show(LocalizationManager.Get("Error") + ": " + ex.Message, "VelroNo",
                MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
