/*
 * Runs the blood-test entry screen. The user picks tests from a searchable category tree into a
 * list of result rows and fills in patient details, with name suggestions drawn from stored
 * patients. Saving validates the form, stores a patient, a visit and its results through the
 * database service, prints the report, opens an invoice for priced tests and removes any
 * waiting-queue entry. The last saved visit is remembered so the report can then be shared once
 * through WhatsApp or Telegram. Patient fields can also feed a label preview or a waiting-queue
 * entry, and queued tests come back through LoadTestsByNames.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Collections.Generic;
using VelroNo.Shared.Database;
using VelroNo.Shared.Models;
using VelroNo.Shared.Pdf;
using VelroNo.Shared.Services;
using VelroNo.Shared.Localization;
using VelroNo.Helpers;

namespace VelroNo.Pages
{
    public partial class BloodTestsPage : Page
    {
        /// <summary>
        /// Each page instance creates its own database and PDF services and uses them for every
        /// load, save and report.
        /// </summary>
        private readonly DatabaseService _db  = new();
        private readonly PdfService      _pdf = new();

        /// <summary>
        /// Every test except the "SFA" category, as last read from the database; the tree, the
        /// add-all button and LoadTestsByNames all look tests up here.
        /// </summary>
        private List<TestConfig> _allTests = new();
        /// <summary>
        /// Fingerprint of the loaded test list, compared in LoadTests so the tree is rebuilt only
        /// when the stored tests change.
        /// </summary>
        private string _loadedSignature = string.Empty;
        /// <summary>
        /// Id of the visit the share buttons act on; 0 means nothing is ready to share, and both
        /// share handlers return at once.
        /// </summary>
        private int _lastVisitId = 0;
        /// <summary>
        /// Set while code writes the name box itself, so PatientName_TextChanged does not reopen
        /// the suggestion popup for that change.
        /// </summary>
        private bool _suppressSuggest;

        // صف تحليل مختار: كل تحليل يظهر في صف واحد يحوي حقل النتيجة والمرجع والوحدة في نفس السطر.
        private class SelectedRow
        {
            public TestConfig Test = null!;
            public FrameworkElement RowElement = null!;
            /// <summary>
            /// Reads the result control's current text when called, so BtnSave_Click gets whatever
            /// is in the box at save time rather than a value captured when the row was built.
            /// </summary>
            public Func<string> GetValue = null!;
        }

        /// <summary>
        /// Keyed by test id, which is how AddTest detects and ignores a test that is already in the
        /// list.
        /// </summary>
        private readonly Dictionary<int, SelectedRow> _selected = new();

        /// <summary>
        /// Set from outside when a queued patient is opened here; a successful save removes that
        /// queue entry and sets this back to 0.
        /// </summary>
        public int WaitingPatientId { get; set; } = 0;

        /// <summary>
        /// Name and phone of the last saved visit, used by the share buttons; the phone comes from
        /// the stored patient record rather than the phone box.
        /// </summary>
        private string _lastPatientName  = string.Empty;
        private string _lastPatientPhone = string.Empty;

        /// <summary>
        /// Names offered as suggestions; reloaded each time the page becomes visible and extended
        /// in memory after each save.
        /// </summary>
        private List<string> _allPatientNames = new();

        public BloodTestsPage()
        {
            InitializeComponent();
            // Tests are loaded once here and again on each show, and the signature check in
            // LoadTests keeps repeat loads from rebuilding an unchanged tree.
            LoadTests();
            ResetSampleTime();
            IsVisibleChanged += (_, __) =>
            {
                if (IsVisible)
                {
                    LoadTests();
                    LoadPatientNames();
                    ApplyLanguage();
                }
            };
            Loaded   += (_, __) => ApplyLanguage();
            // LanguageChanged is a static event, so the Unloaded handler removes the subscription
            // to keep the event from holding on to the page.
            LocalizationManager.LanguageChanged += ApplyLanguage;
            Unloaded += (_, __) => LocalizationManager.LanguageChanged -= ApplyLanguage;
        }

        // -- ترجمة الصفحة حسب اللغة الحالية --
        private void ApplyLanguage()
        {
            // Sets the page's flow direction from the active language before the shared helper
            // translates the page's texts.
            FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            PageLocalizationHelper.Apply(this);
            TranslateCombos();
        }

        // -- الجنس والوحدة تُقارَن نصاً في DB فيلزم إبقاء قيمهما بالعربية --
        private void TranslateCombos()
        {
            // Only the displayed Content of each item is translated, while saved values come from
            // SelectedIndex, so the item order in XAML must stay 0 male and 1 female, and 0 year,
            // 1 month and 2 day.
            Func<string, string> t = LocalizationManager.Get;

            // The selection is read first and written back after the items are relabelled; the
            // count checks skip relabelling when the combo holds fewer items than expected.
            int g = PatientGender.SelectedIndex;
            if (PatientGender.Items.Count >= 2)
            {
                ((ComboBoxItem)PatientGender.Items[0]).Content = t("Male");
                ((ComboBoxItem)PatientGender.Items[1]).Content = t("Female");
            }
            PatientGender.SelectedIndex = g;

            int u = PatientAgeUnit.SelectedIndex;
            if (PatientAgeUnit.Items.Count >= 3)
            {
                ((ComboBoxItem)PatientAgeUnit.Items[0]).Content = t("Year");
                ((ComboBoxItem)PatientAgeUnit.Items[1]).Content = t("Month");
                ((ComboBoxItem)PatientAgeUnit.Items[2]).Content = t("Day");
            }
            PatientAgeUnit.SelectedIndex = u;
        }

        // -- وحدة العمر المختارة كنص عربي ثابت (تستخدم في حفظ البيانات) --
        private string SelectedAgeUnit => PatientAgeUnit.SelectedIndex switch
        {
            1 => "شهر",
            2 => "يوم",
            _ => "سنة"
        };

        /// <summary>
        /// Inverse of SelectedAgeUnit: a stored unit it does not know, such as an empty string,
        /// selects years.
        /// </summary>
        private void SetAgeUnit(string unit)
            => PatientAgeUnit.SelectedIndex = unit switch
            {
                "شهر" => 1,
                "يوم" => 2,
                _     => 0
            };

        // -- تحميل أسماء المرضى للاقتراح التلقائي --
        private void LoadPatientNames()
        {
            // If the lookup throws, the previous name list stays in place and suggestions keep
            // working from it.
            try { _allPatientNames = _db.GetAllPatientNames(); } catch { }
        }

        // -- اقتراح الأسماء أثناء الكتابة --
        private void PatientName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressSuggest) return;
            // Suggestions start at two trimmed characters; typing "a" closes the popup, while "ah"
            // lists up to eight stored names containing "ah" in any letter case, sorted
            // alphabetically.
            string term = PatientName.Text.Trim();
            if (term.Length < 2)
            {
                SuggestionsPopup.IsOpen = false;
                return;
            }

            var matches = _allPatientNames
                .Where(n => n.Contains(term, StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n)
                .Take(8)
                .ToList();

            if (matches.Count == 0)
            {
                SuggestionsPopup.IsOpen = false;
                return;
            }

            SuggestionsList.ItemsSource = matches;
            SuggestionsPopup.IsOpen     = true;
        }

        // لا نحسب قيمة العمر هنا، بل نملأ النموذج فقط ونترك المستخدم قادراً
        // على تعديل الوحدة والقيمة قبل الحساب عند الحفظ.
        private void SelectSuggestion(string name)
        {
            SuggestionsPopup.IsOpen = false;
            // The flag wraps the text assignment so the TextChanged it raises does not reopen the
            // popup that was just closed.
            _suppressSuggest        = true;
            PatientName.Text        = name;
            PatientName.CaretIndex  = name.Length;
            _suppressSuggest        = false;

            try
            {
                var patient = _db.GetPatientByName(name);
                if (patient != null)
                {
                    PatientAge.Text            = patient.Age.ToString();
                    SetAgeUnit(patient.AgeUnit);
                    // The stored female string selects index 1; any other stored gender selects
                    // male.
                    PatientGender.SelectedIndex = patient.Gender == "أنثى" ? 1 : 0;
                    // Phone and doctor overwrite the form only when the stored values are
                    // non-empty, so text the user already typed is kept when the record has none.
                    if (patient.Phone.Length  > 0) PatientPhone.Text  = patient.Phone;
                    if (patient.Doctor.Length > 0) PatientDoctor.Text = patient.Doctor;
                }
            }
            catch { }

            PatientAge.Focus();
        }

        // -- التنقل بالسهم و اختيار عند Enter --
        private void PatientName_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!SuggestionsPopup.IsOpen) return;

            if (e.Key == System.Windows.Input.Key.Down)
            {
                SuggestionsList.Focus();
                if (SuggestionsList.Items.Count > 0)
                    SuggestionsList.SelectedIndex = 0;
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Enter)
            {
                SuggestionsPopup.IsOpen = false;
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Tab)
            {
                if (SuggestionsList.SelectedItem != null)
                {
                    SelectSuggestion(SuggestionsList.SelectedItem.ToString()!);
                    e.Handled = true;
                }
            }
        }

        // -- اختيار بالنقر --
        private void SuggestionsList_MouseDown(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            // Acts on the item the list currently has selected.
            if (SuggestionsList.SelectedItem is string name)
                SelectSuggestion(name);
        }

        // -- إخفاء عند فقدان التركيز --
        private void PatientName_LostFocus(object sender, RoutedEventArgs e)
        {
            // Deferred at Input priority so focus has settled first; if it has moved into the
            // suggestion list, for example after pressing Down, the popup stays open.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!SuggestionsList.IsKeyboardFocusWithin)
                    SuggestionsPopup.IsOpen = false;
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void LoadTests()
        {
            var tests = _db.GetAllTests().Where(t => t.Category != "SFA").ToList();
            // The signature joins the database's test version, the count and the ids, for example
            // "3|2:5,9", so a changed version, an added or removed test, or a reordered list all
            // force a rebuild.
            string signature = _db.GetTestsVersion() + "|" + tests.Count + ":" + string.Join(",", tests.Select(t => t.Id));
            // The Items.Count check still rebuilds an unchanged list when the tree is empty.
            if (signature == _loadedSignature && TestsTree.Items.Count > 0)
                return;

            _loadedSignature = signature;
            _allTests = tests;
            // Rebuilds with the current search text so an active filter survives a reload.
            BuildTree(SearchBox.Text);
        }

        private void BuildTree(string filter)
        {
            // Builds three levels: category, subgroup, then one leaf per test, each in order of
            // first appearance in the list. Group items carry their tests as a List in Tag and
            // leaves carry the TestConfig, which is what the double-click handlers read back.
            TestsTree.Items.Clear();

            // An empty or blank filter shows every test collapsed; any other filter keeps names
            // containing it in any letter case and expands all groups.
            string trimmed = (filter ?? string.Empty).Trim();
            bool searching = trimmed.Length > 0;
            var filtered = searching
                ? _allTests.Where(t => t.Name.Contains(trimmed, StringComparison.OrdinalIgnoreCase)).ToList()
                : _allTests;

            // Add-all appears only while a search has at least one match, since BtnAddAll_Click
            // adds exactly the tests that match the search text.
            BtnAddAll.Visibility = (searching && filtered.Count > 0) ? Visibility.Visible : Visibility.Collapsed;

            var grouped = filtered.GroupBy(t => t.Category);
            foreach (var group in grouped)
            {
                var catItem = new TreeViewItem
                {
                    Header     = group.Key,
                    IsExpanded = searching,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Tag        = group.ToList()
                };
                catItem.MouseDoubleClick += GroupItem_DoubleClick;

                foreach (var sub in group.GroupBy(t => t.SubGroup))
                {
                    var grpItem = new TreeViewItem
                    {
                        Header     = sub.Key,
                        IsExpanded = searching,
                        FontWeight = System.Windows.FontWeights.SemiBold,
                        Tag        = sub.ToList()
                    };
                    grpItem.MouseDoubleClick += GroupItem_DoubleClick;

                    foreach (var test in sub)
                    {
                        var leaf = new TreeViewItem
                        {
                            Header     = test.Name,
                            FontWeight = System.Windows.FontWeights.Normal,
                            Tag        = test
                        };
                        leaf.MouseDoubleClick += Leaf_DoubleClick;

                        grpItem.Items.Add(leaf);
                    }

                    catItem.Items.Add(grpItem);
                }

                TestsTree.Items.Add(catItem);
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
            => BuildTree(SearchBox.Text);

        // -- تحديد هل الضغطة المزدوجة وقعت فعلاً على عنصر الشجرة، لا على العنوان أو الزر المؤشَّر --
        private static TreeViewItem? FindClickedItem(object originalSource)
        {
            DependencyObject? current = originalSource as DependencyObject;
            while (current != null && current is not TreeViewItem)
                current = VisualTreeHelper.GetParent(current);
            return current as TreeViewItem;
        }

        private void Leaf_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click inside a nested item is also reported to the enclosing subgroup and
            // category items; only the item nearest the click matches the sender, so only that
            // item adds tests.
            if (FindClickedItem(e.OriginalSource) != sender) return;
            e.Handled = true;
            if (sender is TreeViewItem item && item.Tag is TestConfig test)
                AddTest(test);
        }

        private void GroupItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (FindClickedItem(e.OriginalSource) != sender) return;
            e.Handled = true;
            // Adds every test under the subgroup or category; tests already chosen are skipped
            // inside AddTest.
            if (sender is TreeViewItem item && item.Tag is List<TestConfig> group)
                foreach (var t in group)
                    AddTest(t);
        }

        private void BtnAddAll_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same trimmed, case-insensitive substring rule as BuildTree, so it adds
            // exactly the tests the filtered tree shows, across all groups.
            string trimmed = SearchBox.Text.Trim();
            foreach (var t in _allTests.Where(t => t.Name.Contains(trimmed, StringComparison.OrdinalIgnoreCase)))
                AddTest(t);
        }

        // -- إضافة تحليل في صف واحد: حذف + اسم + حقل النتيجة + المرجع + الوحدة --
        // كل ذلك في نفس السطر تماماً، ولا وجود لتكرار اسم التحليل أو فراغات طويلة.
        private void AddTest(TestConfig test)
        {
            // A test already in the list is ignored, so group and add-all actions can overlap
            // without creating duplicate rows.
            if (_selected.ContainsKey(test.Id)) return;

            var rowGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });   // حذف
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // اسم
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });      // حقل النتيجة
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });  // المرجع
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });   // الوحدة

            // حذف
            var removeBtn = new Button
            {
                Content  = "حذف",
                Width    = 50,
                Background = new SolidColorBrush(Color.FromRgb(0xE7,0x4C,0x3C)),
                Style    = (Style)FindResource("FlatButton"),
                FontSize = 11,
                Padding  = new Thickness(0, 6, 0, 6)
            };
            // The handler captures this test's id, so the button removes its own row however the
            // list changes later.
            removeBtn.Click += (_, __) => RemoveTest(test.Id);
            Grid.SetColumn(removeBtn, 0);
            rowGrid.Children.Add(removeBtn);

            // اسم التحليل
            var nameBlock = new TextBlock
            {
                Text = test.Name,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1A,0xBC,0x9C)),
                FontWeight = System.Windows.FontWeights.Bold,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 8, 0),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(nameBlock, 1);
            rowGrid.Children.Add(nameBlock);

            // حقل النتيجة
            FrameworkElement resultControl;
            Func<string> getValue;

            // Only the exact type string "Numeric" gets a free text box; every other type gets an
            // editable combo filled from GetTextOptions, so typed text that is not in the list is
            // saved too.
            if (test.TestType == "Numeric")
            {
                var tb = new TextBox
                {
                    Width = 130,
                    FontSize = 13,
                    Padding = new Thickness(6, 4, 6, 4),
                    Background = new SolidColorBrush(Color.FromRgb(0x3A,0x3A,0x3A)),
                    Foreground = Brushes.White,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0x6A,0x8A,0xAA)),
                    BorderThickness = new Thickness(1.5),
                    CaretBrush = Brushes.White,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    FlowDirection = FlowDirection.LeftToRight
                };
                resultControl = tb;
                getValue = () => tb.Text;
            }
            else
            {
                var cb = new ComboBox
                {
                    Width      = 130,
                    FontSize   = 13,
                    IsEditable = true,
                    FlowDirection = FlowDirection.LeftToRight,
                    Background = Brushes.White,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x1A,0x1A,0x1A)),
                    FontWeight = System.Windows.FontWeights.SemiBold
                };
                foreach (string opt in GetTextOptions(test))
                    cb.Items.Add(opt);
                resultControl = cb;
                getValue = () => cb.Text;
            }
            Grid.SetColumn(resultControl, 2);
            rowGrid.Children.Add(resultControl);

            // المرجع
            var rangeBlock = new TextBlock
            {
                Text = test.TestType == "Numeric" ? test.NormalRangeDisplay : string.Empty,
                Foreground = new SolidColorBrush(Color.FromRgb(0xB9,0xC7,0xD6)),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight
            };
            Grid.SetColumn(rangeBlock, 3);
            rowGrid.Children.Add(rangeBlock);

            // الوحدة
            var unitBlock = new TextBlock
            {
                Text = test.Unit,
                Foreground = new SolidColorBrush(Color.FromRgb(0xB9,0xC7,0xD6)),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight
            };
            Grid.SetColumn(unitBlock, 4);
            rowGrid.Children.Add(unitBlock);

            // The Border wraps the whole row and is the element stored in RowElement, which
            // RemoveTest later takes out of the panel.
            var row = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x33,0x33,0x33)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 4, 0, 4),
                Child = rowGrid
            };

            SelectedPanel.Children.Add(row);
            _selected[test.Id] = new SelectedRow
            {
                Test = test,
                RowElement = row,
                GetValue = getValue
            };
            UpdateSelectedUi();
        }

        private void RemoveTest(int testId)
        {
            // An id that is not in the list is ignored.
            if (_selected.TryGetValue(testId, out var row))
            {
                SelectedPanel.Children.Remove(row.RowElement);
                _selected.Remove(testId);
                UpdateSelectedUi();
            }
        }

        private void UpdateSelectedUi()
        {
            EmptyHint.Visibility = _selected.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // With three tests chosen the title gets the suffix "(3)"; with none the hint shows
            // and the title has no count.
            SelectedTitle.Text = _selected.Count == 0
                ? "التحاليل المطلوبة"
                : $"التحاليل المطلوبة ({_selected.Count})";
        }

        /// <summary>
        /// Picks result choices from the test name. Rules are checked in order on the upper-cased
        /// name and the first substring match wins, so a name containing both "BLOOD GROUP" and
        /// "RH" gets the eight-group list. Any name that matches no rule gets the generic
        /// four-option list.
        /// </summary>
        private static string[] GetTextOptions(TestConfig test)
        {
            string up = test.Name.ToUpperInvariant();
            if (up.Contains("BLOOD GROUP") || up.Contains("ABO"))
                return new[] { "A Positive","A Negative","B Positive","B Negative","AB Positive","AB Negative","O Positive","O Negative" };
            if (up.Contains("RH FACTOR") || up.Contains("RH"))
                return new[] { "Positive","Negative" };
            if (up.Contains("G6PD"))
                return new[] { "Normal","Deficient","Intermediate" };
            if (up.Contains("SICKLING"))
                return new[] { "Negative","Positive" };
            if (up.Contains("COOMBS"))
                return new[] { "Negative","Positive","Weakly Positive" };
            if (up.Contains("PREGNANCY"))
                return new[] { "Negative","Positive" };
            if (up.Contains("WIDAL") || up.Contains("BRUCELLA") ||
                up.Contains("TOXO")  || up.Contains("RUBELLA")  ||
                up.Contains("CMV")   || up.Contains("HSV")      ||
                up.Contains("HBSAG") || up.Contains("HBS")      ||
                up.Contains("HCV")   || up.Contains("HIV")      ||
                up.Contains("H.PYLORI") || up.Contains("PYLORI") ||
                up.Contains("ANA")   || up.Contains("CRP"))
                return new[] { "Negative","Positive" };
            if (up.Contains("VDRL") || up.Contains("RPR") || up.Contains("SYPHILIS"))
                return new[] { "Non-Reactive","Reactive","Weakly Reactive" };
            return new[] { "Negative","Positive","Reactive","Non-Reactive" };
        }

        private void ResetSampleTime()
        {
            // May run while XAML is still loading, before the box is assigned, so a null box is
            // skipped.
            if (SampleTimeBox == null) return;
            // The time is written on the 24-hour clock, so 2:05 pm shows as "14:05".
            SampleTimeBox.Text = DateTime.Now.ToString("HH:mm");
        }

        private void BtnNowTime_Click(object sender, RoutedEventArgs e)
        {
            // Checks the box first so the time it writes is also enabled and used.
            SampleTimeEnabled.IsChecked = true;
            ResetSampleTime();
        }

        private void SampleTimeEnabled_Changed(object sender, RoutedEventArgs e)
        {
            // The checkbox can raise this while XAML is still loading, before the other controls
            // exist, so the handler returns until they do.
            if (SampleTimeBox == null || BtnNowTime == null) return;
            bool enabled = SampleTimeEnabled.IsChecked == true;
            SampleTimeBox.IsEnabled = enabled;
            BtnNowTime.IsEnabled    = enabled;
            SampleTimeBox.Opacity   = enabled ? 1.0 : 0.45;
            // Turning the time back on with a blank box fills in the current time.
            if (enabled && string.IsNullOrWhiteSpace(SampleTimeBox.Text))
                ResetSampleTime();
        }

        /// <summary>
        /// Returns false only for unparsable text. When the checkbox is off, it succeeds with a
        /// null time. An empty box gives the current moment. Otherwise the parsed time is added to
        /// today's date, so "14:05" becomes 14:05 today, and an hour alone, "14", 14:00 today.
        /// </summary>
        private bool TryReadSampleTime(out DateTime? sampleTime)
        {
            sampleTime = null;
            if (SampleTimeEnabled.IsChecked != true)
                return true;

            string raw = SampleTimeBox.Text.Trim();
            if (raw.Length == 0)
            {
                sampleTime = DateTime.Now;
                return true;
            }

            // TimeSpan reads a bare number as days, so an hour alone is given its minutes first.
            if (!TimeSpan.TryParse(raw.All(char.IsDigit) ? raw + ":00" : raw, out var tod))
                return false;

            sampleTime = DateTime.Now.Date.Add(tod);
            return true;
        }

        // -- زر الحفظ والطباعة --
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order (name, age range, sample time, at least one filled result), and
            // the first failure shows a message and stops before anything is written.
            string name = PatientName.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show("ادخل اسم المريض", "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string ageUnit     = SelectedAgeUnit;
            // The age limit depends on the unit: 400 for days, 240 for months and 150 for years.
            // With months selected, "300" is rejected and "18" is accepted; non-numbers and
            // negatives are always rejected.
            int maxAge = ageUnit switch
            {
                "يوم" => 400,   // ~ سنة و 35 يوماً
                "شهر" => 240,   // 20 سنة
                _      => 150
            };
            if (!int.TryParse(PatientAge.Text.Trim(), out int age) || age < 0 || age > maxAge)
            {
                MessageBox.Show($"ادخل عمراً صحيحاً (0 - {maxAge} {ageUnit})", "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // المرجع يعتمد على العمر سنةً، لذا نحول أي وحدة فرعية قبل المقارنة.
            var ageYears = Patient.AgeToYears(age, ageUnit);

            if (!TryReadSampleTime(out var sampleTime))
            {
                MessageBox.Show(LocalizationManager.Get("InvalidTime"), "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                SampleTimeBox.Focus();
                SampleTimeBox.SelectAll();
                return;
            }

            // Index 1 stores the female string and any other index the male string, matching what
            // SelectSuggestion reads back.
            string gender = PatientGender.SelectedIndex == 1 ? "أنثى" : "ذكر";
            string phone  = PatientPhone.Text.Trim();
            string doctor = PatientDoctor.Text.Trim();

            // Rows left blank are dropped, so selected tests without a value are not saved and do
            // not count toward the one-result minimum.
            var filled = _selected.Values
                .Select(r => (test: r.Test, value: r.GetValue().Trim()))
                .Where(x => x.value.Length > 0)
                .ToList();

            if (filled.Count == 0)
            {
                MessageBox.Show("ادخل نتيجة واحدة على الاقل", "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var patient  = _db.GetOrCreatePatient(name, age, gender, phone, doctor, ageUnit);
                var visit    = _db.AddVisit(patient.Id, "BLOOD", null, sampleTime);
                // All ranges are read once and shared by every result; each test's range is then
                // chosen by gender and age in years.
                var allRanges = _db.GetAllRanges();

                var results = filled.Select(x =>
                {
                    var range    = RangeResolver.Resolve(x.test, allRanges, gender, ageYears);
                    int isAbn    = ResultEvaluator.Evaluate(x.test, range, x.value);

                    // IsAbnormal is the evaluator's integer verdict for the value against the
                    // resolved range.
                    return new Result
                    {
                        VisitId     = visit.Id,
                        TestId      = x.test.Id,
                        ResultValue = x.value,
                        IsAbnormal  = isAbn
                    };
                }).ToList();

                _db.AddResults(results);
                _db.LogAction("اضافة",
                    $"اضافة زيارة دم رقم {visit.Id} للمريض {name} ({Patient.FormatAge(age, ageUnit)}) بعدد {filled.Count} تحليل");
                // The report prints from the results read back from the database, not from the
                // in-memory list.
                var savedResults = _db.GetResultsByVisit(visit.Id);
                _pdf.PrintBloodReport(visit.Id, name, visit.VisitDate, age, gender, savedResults, true, ageUnit);

                // -- فاتورة بعد الحفظ --
                var invoiceItems = filled
                    .Where(x => x.test.Price > 0)
                    .Select(x => (Name: x.test.Name, Price: x.test.Price))
                    .ToList();

                if (invoiceItems.Count > 0)
                {
                    var invoiceWin = new VelroNo.Windows.InvoiceWindow(
                        visit.Id, name, invoiceItems)
                    { Owner = Application.Current.MainWindow };
                    invoiceWin.ShowDialog();
                }

                // The share state comes from the saved visit and the stored patient's phone, so
                // sharing still works after the form is cleared.
                _lastVisitId       = visit.Id;
                _lastPatientName   = name;
                _lastPatientPhone  = patient.Phone;

                BtnWhatsApp.Visibility  = Visibility.Visible;
                BtnTelegram.Visibility  = Visibility.Visible;

                // Adds the new name so it is suggested at once without reloading from the
                // database.
                if (!_allPatientNames.Contains(name))
                    _allPatientNames.Add(name);

                // -- إزالة من قائمة الانتظار --
                if (WaitingPatientId > 0)
                {
                    WaitingQueue.Remove(WaitingPatientId);
                    WaitingPatientId = 0;
                    if (Application.Current.MainWindow is MainWindow mw)
                        mw.RefreshQueueBadge();
                }

                // Fields are cleared only after a successful save; if any step throws, the form
                // keeps its values and the error is shown.
                ClearAllFields();
                // The extra line about the WhatsApp button appears only when a phone was typed in
                // the form.
                MessageBox.Show($"تم حفظ التقرير وطباعته بنجاح" +
                    (phone.Length > 0 ? $"\nزر الواتساب جاهز لارسال نتيجة {name}" : ""), "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                PatientName.Focus();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"خطا في الحفظ: {ex.Message}", "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // -- زر الواتساب من داخل صفحة الدم --
        private void BtnWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            // Works only right after a save; the phone check uses the phone stored for that
            // patient.
            if (_lastVisitId == 0) return;

            if (_lastPatientPhone.Trim().Length == 0)
            {
                MessageBox.Show("ما عندك رقم هاتف محفوظ لهذا المريض.", "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // إعادة توليد PDF بترويسة المعمل لضمان وجود ملف محدث قبل الإرسال
                var visit = _db.GetVisitById(_lastVisitId);
                if (visit != null)
                {
                    var resultsForPdf = _db.GetResultsByVisit(_lastVisitId);
                    _pdf.PrintBloodReport(
                        _lastVisitId,
                        _lastPatientName,
                        visit.VisitDate,
                        visit.Patient?.Age       ?? 0,
                        visit.Patient?.Gender    ?? "",
                        resultsForPdf,
                        true,
                        visit.Patient?.AgeUnit   ?? "سنة");
                }

                string labName = _db.GetSetting("lab_name", "");
                string msg = WhatsAppService.BuildResultMessage(_lastPatientName, labName);

                // A false result is reported as an invalid phone and the buttons stay visible so
                // the user can try again.
                if (!WhatsAppService.OpenChat(_lastPatientPhone, msg))
                {
                    MessageBox.Show("رقم الهاتف غير صحيح", "VelroNo",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                MessageBox.Show(
                    "فتحنا محادثة الواتساب مع الرسالة الجاهزة.\n" +
                    "ارفق ملف التقرير من مجلد VelroNo Reports على سطح المكتب.",
                    "VelroNo", MessageBoxButton.OK, MessageBoxImage.Information);

                // After one successful share both buttons are hidden and the saved-visit state is
                // cleared, so each save can be shared once, through either service.
                ResetWhatsAppButtons();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"خطا: {ex.Message}", "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // -- زر تليغرام من داخل صفحة الدم --
        private void BtnTelegram_Click(object sender, RoutedEventArgs e)
        {
            if (_lastVisitId == 0) return;

            if (_lastPatientPhone.Trim().Length == 0)
            {
                MessageBox.Show("ما عندك رقم هاتف محفوظ لهذا المريض.", "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Same steps as the WhatsApp handler, except that the message is handed to the
                // Telegram opener.
                var visit = _db.GetVisitById(_lastVisitId);
                if (visit != null)
                {
                    var resultsForPdf = _db.GetResultsByVisit(_lastVisitId);
                    _pdf.PrintBloodReport(
                        _lastVisitId,
                        _lastPatientName,
                        visit.VisitDate,
                        visit.Patient?.Age       ?? 0,
                        visit.Patient?.Gender    ?? "",
                        resultsForPdf,
                        true,
                        visit.Patient?.AgeUnit   ?? "سنة");
                }

                string labName = _db.GetSetting("lab_name", "");
                string msg = WhatsAppService.BuildResultMessage(_lastPatientName, labName);
                if (!WhatsAppService.OpenTelegram(_lastPatientPhone, msg))
                {
                    MessageBox.Show("رقم الهاتف غير صحيح", "VelroNo",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                MessageBox.Show(
                    "فتحنا تليغرام، والرسالة نُسخت للحافظة.\n" +
                    "الصقها بـ Ctrl+V ثم ارفق ملف التقرير.",
                    "VelroNo", MessageBoxButton.OK, MessageBoxImage.Information);

                ResetWhatsAppButtons();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"خطا: {ex.Message}", "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Hides both share buttons and resets the state they depend on, which makes the early
        /// return in both share handlers fire until the next save.
        /// </summary>
        private void ResetWhatsAppButtons()
        {
            BtnWhatsApp.Visibility  = Visibility.Collapsed;
            BtnTelegram.Visibility  = Visibility.Collapsed;
            _lastVisitId            = 0;
            _lastPatientName        = string.Empty;
            _lastPatientPhone       = string.Empty;
        }

        // -- مسح جميع الحقول --
        private void ClearAllFields()
        {
            // Returns the form to its defaults: year unit, male, sample time on with the current
            // time, and no tests chosen.
            SuggestionsPopup.IsOpen     = false;
            PatientName.Clear();
            PatientAge.Clear();
            PatientAgeUnit.SelectedIndex = 0;
            SampleTimeEnabled.IsChecked = true;
            ResetSampleTime();
            PatientPhone.Clear();
            PatientDoctor.Clear();
            PatientGender.SelectedIndex  = 0;
            // The panel and the dictionary are cleared together so the rows shown and the tests
            // saved never differ.
            SelectedPanel.Children.Clear();
            _selected.Clear();
            // Clearing the search raises its TextChanged, which rebuilds the tree without a
            // filter.
            SearchBox.Clear();
            UpdateSelectedUi();
        }

        // -- زر طباعة الباركود / الفيازل --
        private void BtnLabel_Click(object sender, RoutedEventArgs e)
        {
            string name = PatientName.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show("ادخل اسم المريض اولا", "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // An unparsable age is left as 0 here, since labels do not need a valid age.
            int.TryParse(PatientAge.Text.Trim(), out int age);
            string gender = PatientGender.SelectedIndex == 1 ? "أنثى" : "ذكر";
            // The label shows the id the next visit is expected to get, one more than the highest
            // stored visit id.
            int nextId    = _db.GetMaxVisitId() + 1;

            var testNames = _selected.Values.Select(r => r.Test.Name).ToList();

            var win = new VelroNo.Windows.LabelPreviewWindow(nextId, name, age, gender, testNames)
            {
                Owner = Application.Current.MainWindow
            };
            win.ShowDialog();
        }

        // -- زر ارسال للانتظار --
        private void BtnAddToQueue_Click(object sender, RoutedEventArgs e)
        {
            string name   = PatientName.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show("ادخل اسم المريض اولاً", "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The queue entry skips the age check: an unparsable age is stored as 0, and only the
            // names of the chosen tests are queued, not their values.
            int.TryParse(PatientAge.Text.Trim(), out int age);
            string gender  = PatientGender.SelectedIndex == 1 ? "أنثى" : "ذكر";
            string phone   = PatientPhone.Text.Trim();
            string doctor  = PatientDoctor.Text.Trim();
            var    names   = _selected.Values.Select(r => r.Test.Name).ToList();

            WaitingQueue.Add(name, age, gender, phone, doctor, "Blood", names);

            // Refreshes the main window's queue count so the new entry shows at once.
            if (Application.Current.MainWindow is MainWindow mw)
                mw.RefreshQueueBadge();

            MessageBox.Show($"{name} أُضيف لقائمة الانتظار.\nاضغط أيقونة ⏳ في الشريط العلوي لإدخال النتائج لاحقاً.", "VelroNo",
                MessageBoxButton.OK, MessageBoxImage.Information);

            ClearAllFields();
            PatientName.Focus();
        }

        // -- تحميل تحاليل من قائمة الانتظار --
        public void LoadTestsByNames(List<string> testNames)
        {
            if (testNames == null || testNames.Count == 0) return;
            foreach (var name in testNames)
            {
                var t = _allTests.FirstOrDefault(x =>
                    x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (t != null && !_selected.ContainsKey(t.Id))
                    AddTest(t);
            }
        }

        private void PatientPhone_TextChanged(object sender, TextChangedEventArgs e) { }
    }
}
