using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelroNo.Shared.Database;
using VelroNo.Shared.Localization;
using VelroNo.Shared.Models;

namespace VelroNo.Pages
{
    /// <summary>بيانات المريض كما قُرئت وتُحققت عند الحفظ؛ الجنس ووحدة العمر بالعربية كما تُخزن.</summary>
    public record PatientInput(string Name, int Age, string AgeUnit, string Gender, string Phone, string Doctor);

    /// <summary>
    /// حقول المريض لصفحات البول والبراز والسائل المنوي: الاسم مع الاقتراحات، العمر ووحدته، الجنس،
    /// الهاتف والطبيب، بنفس سلوك صفحة الدم وتحققها.
    /// </summary>
    public partial class PatientFields : UserControl
    {
        private readonly DatabaseService _db = new();
        private List<string> _allPatientNames = new();
        private bool _suppressSuggest;

        public PatientFields()
        {
            InitializeComponent();
            // The names are read again each time the page becomes visible, as on the blood page.
            IsVisibleChanged += (_, __) =>
            {
                if (IsVisible)
                    try { _allPatientNames = _db.GetAllPatientNames(); } catch { }
            };
        }

        // -- الجنس والوحدة تُقارَن نصاً في DB فيلزم إبقاء قيمهما بالعربية، والعرض فقط يُترجم --
        public void TranslateCombos()
        {
            Func<string, string> t = LocalizationManager.Get;
            int g = PatientGender.SelectedIndex;
            ((ComboBoxItem)PatientGender.Items[0]).Content = t("Male");
            ((ComboBoxItem)PatientGender.Items[1]).Content = t("Female");
            PatientGender.SelectedIndex = g;

            int u = PatientAgeUnit.SelectedIndex;
            ((ComboBoxItem)PatientAgeUnit.Items[0]).Content = t("Year");
            ((ComboBoxItem)PatientAgeUnit.Items[1]).Content = t("Month");
            ((ComboBoxItem)PatientAgeUnit.Items[2]).Content = t("Day");
            PatientAgeUnit.SelectedIndex = u;
        }

        private string SelectedAgeUnit => PatientAgeUnit.SelectedIndex switch
        {
            1 => AgeUnits.Month,
            2 => AgeUnits.Day,
            _ => AgeUnits.Year
        };

        /// <summary>
        /// Checks the name and the age as the blood page does (0 to 150 years, 240 months or 400
        /// days) and warns; null means the save must stop.
        /// </summary>
        public PatientInput? Read()
        {
            string name = PatientName.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show(LocalizationManager.Get("AnEnterName"), "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                PatientName.Focus();
                return null;
            }

            string ageUnit = SelectedAgeUnit;
            int maxAge = ageUnit switch
            {
                AgeUnits.Day   => 400,
                AgeUnits.Month => 240,
                _              => 150
            };
            if (!int.TryParse(PatientAge.Text.Trim(), out int age) || age < 0 || age > maxAge)
            {
                string unitText = ((ComboBoxItem)PatientAgeUnit.SelectedItem).Content.ToString()!;
                MessageBox.Show($"{LocalizationManager.Get("EnterValidAge")} (0 - {maxAge} {unitText})", "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                PatientAge.Focus();
                return null;
            }

            return new PatientInput(name, age, ageUnit,
                PatientGender.SelectedIndex == 1 ? "أنثى" : "ذكر",
                PatientPhone.Text.Trim(), PatientDoctor.Text.Trim());
        }

        /// <summary>Empties the fields after a save; the saved name joins the suggestions.</summary>
        public void Clear(string savedName)
        {
            if (!_allPatientNames.Contains(savedName))
                _allPatientNames.Add(savedName);
            SuggestionsPopup.IsOpen      = false;
            PatientName.Clear();
            PatientAge.Clear();
            PatientAgeUnit.SelectedIndex = 0;
            PatientGender.SelectedIndex  = 0;
            PatientPhone.Clear();
            PatientDoctor.Clear();
            PatientName.Focus();
        }

        // -- اقتراح الأسماء أثناء الكتابة (حرفان على الأقل، ثمانية أسماء كحد أقصى) --
        private void PatientName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressSuggest) return;
            string term = PatientName.Text.Trim();
            var matches = term.Length < 2 ? new List<string>() : _allPatientNames
                .Where(n => n.Contains(term, StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n)
                .Take(8)
                .ToList();

            SuggestionsList.ItemsSource = matches;
            SuggestionsPopup.IsOpen     = matches.Count > 0;
        }

        // -- اختيار اسم: يملأ بيانات المريض المحفوظة ويترك الهاتف والطبيب إن لم يكن لهما قيمة --
        private void SelectSuggestion(string name)
        {
            SuggestionsPopup.IsOpen = false;
            _suppressSuggest        = true;
            PatientName.Text        = name;
            PatientName.CaretIndex  = name.Length;
            _suppressSuggest        = false;

            try
            {
                var patient = _db.GetPatientByName(name);
                if (patient != null)
                {
                    PatientAge.Text = patient.Age.ToString();
                    PatientAgeUnit.SelectedIndex = patient.AgeUnit switch
                    {
                        AgeUnits.Month => 1,
                        AgeUnits.Day   => 2,
                        _              => 0
                    };
                    PatientGender.SelectedIndex = patient.Gender == "أنثى" ? 1 : 0;
                    if (patient.Phone.Length  > 0) PatientPhone.Text  = patient.Phone;
                    if (patient.Doctor.Length > 0) PatientDoctor.Text = patient.Doctor;
                }
            }
            catch { }

            PatientAge.Focus();
        }

        // -- السهم للنزول إلى القائمة، Enter يغلقها، Tab يختار المحدد --
        private void PatientName_KeyDown(object sender, KeyEventArgs e)
        {
            if (!SuggestionsPopup.IsOpen) return;

            if (e.Key == Key.Down)
            {
                SuggestionsList.Focus();
                if (SuggestionsList.Items.Count > 0)
                    SuggestionsList.SelectedIndex = 0;
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                SuggestionsPopup.IsOpen = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Tab && SuggestionsList.SelectedItem is string name)
            {
                SelectSuggestion(name);
                e.Handled = true;
            }
        }

        private void SuggestionsList_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (SuggestionsList.SelectedItem is string name)
                SelectSuggestion(name);
        }

        private void PatientName_LostFocus(object sender, RoutedEventArgs e)
        {
            // Deferred so that focus moved into the list by Down keeps the popup open.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!SuggestionsList.IsKeyboardFocusWithin)
                    SuggestionsPopup.IsOpen = false;
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
