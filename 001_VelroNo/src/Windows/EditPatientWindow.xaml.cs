/*
 * Edits an existing patient in a dialog. The constructor relabels the controls for the current
 * language, fills the fields from the given Patient and focuses the name box once the window
 * loads. Save validates the name and the age against a limit that depends on the unit. It then
 * copies the fields back onto that Patient, persists it with UpdatePatient, sets Saved and closes
 * shortly afterwards. Any failure is shown in the message area instead.
 */
using System;
using System.Windows;
using System.Windows.Media;
using VelroNo.Helpers;
using VelroNo.Shared.Database;
using VelroNo.Shared.Localization;
using VelroNo.Shared.Models;

namespace VelroNo.Windows
{
    /// <summary>
    /// نافذة تعديل بيانات المريض
    /// </summary>
    public partial class EditPatientWindow : Window
    {
        /// <summary>
        /// Each window creates its own database service instance.
        /// </summary>
        private readonly DatabaseService _db = new();
        private readonly Patient _patient;
        /// <summary>
        /// Becomes true only after UpdatePatient returns without throwing, so it stays false on
        /// cancel or error.
        /// </summary>
        public bool Saved { get; private set; }

        public EditPatientWindow(Patient patient)
        {
            InitializeComponent();
            _patient = patient;
            ApplyLanguage();
            LoadData();
            Loaded += (s, e) => FName.Focus();
        }

        private void LoadData()
        {
            FName.Text  = _patient.Name;
            FAge.Text   = _patient.Age.ToString();
            FPhone.Text = _patient.Phone;
            FDoctor.Text= _patient.Doctor;
            // Any gender value other than the female string, including null, selects item 0.
            FGender.SelectedIndex = _patient.Gender == "أنثى" ? 1 : 0;
            // An unrecognised or null unit falls back to index 0, the year item.
            FAgeUnit.SelectedIndex = _patient.AgeUnit switch { "شهر" => 1, "يوم" => 2, _ => 0 };
        }

        private void ApplyLanguage()
        {
            FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            Title = LocalizationManager.Get("EditPatientData");
            Func<string, string> t = LocalizationManager.Get;
            PageLocalizationHelper.Apply(this);
            // The selected index is read before relabeling and assigned back afterwards, so it is
            // kept across the change.
            var gSel = FGender.SelectedIndex;
            // Relabeling is skipped if the combo has too few items, and it assumes the items are
            // ComboBoxItem instances.
            if (FGender.Items.Count >= 2)
            {
                ((System.Windows.Controls.ComboBoxItem)FGender.Items[0]).Content = t("Male");
                ((System.Windows.Controls.ComboBoxItem)FGender.Items[1]).Content = t("Female");
            }
            FGender.SelectedIndex = gSel;
            var uSel = FAgeUnit.SelectedIndex;
            if (FAgeUnit.Items.Count >= 3)
            {
                ((System.Windows.Controls.ComboBoxItem)FAgeUnit.Items[0]).Content = t("Year");
                ((System.Windows.Controls.ComboBoxItem)FAgeUnit.Items[1]).Content = t("Month");
                ((System.Windows.Controls.ComboBoxItem)FAgeUnit.Items[2]).Content = t("Day");
            }
            FAgeUnit.SelectedIndex = uSel;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var name = FName.Text.Trim();
            if (name.Length == 0) { ShowMsg(LocalizationManager.Get("EPEnterName"), true); return; }

            // The stored unit is the Arabic text of the chosen item, whatever language the combo
            // shows (ApplyLanguage relabels it for display only).
            var unit = FAgeUnit.SelectedIndex switch { 1 => "شهر", 2 => "يوم", _ => "سنة" };

            // For example, with months the limit is 240: "30" passes, while "300", "-1" and
            // non-numeric text are rejected.
            int maxAge = unit switch { "يوم" => 400, "شهر" => 240, _ => 150 };
            if (!int.TryParse(FAge.Text.Trim(), out int age) || age < 0 || age > maxAge)
            {
                ShowMsg(LocalizationManager.Get("EnterValidAge") + $" (0 - {maxAge} {unit})", true); return;
            }

            var gender = FGender.SelectedIndex == 1 ? "أنثى" : "ذكر";
            try
            {
                // The fields are assigned before the database call, so if UpdatePatient throws,
                // the in-memory Patient keeps the edited values while Saved stays false.
                _patient.Name    = name;
                _patient.Age     = age;
                _patient.AgeUnit = unit;
                _patient.Gender  = gender;
                _patient.Phone   = FPhone.Text.Trim();
                _patient.Doctor  = FDoctor.Text.Trim();
                _db.UpdatePatient(_patient);
                Saved = true;
                ShowMsg(LocalizationManager.Get("EPSaved"), false);
                // The 700 ms delay keeps the success message visible, and the timer stops itself
                // so Close runs once.
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                timer.Tick += (s, ev) => { timer.Stop(); Close(); };
                timer.Start();
            }
            catch (Exception ex) { ShowMsg(LocalizationManager.Get("EPError") + ex.Message, true); }
        }

        /// <summary>
        /// Closes without saving, so Saved stays false.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

        private void ShowMsg(string msg, bool isError)
        {
            Msg.Text = msg;
                            // Red for errors, green for success.
                            Msg.Foreground = new SolidColorBrush(isError ? Color.FromRgb(231, 76, 60) : Color.FromRgb(39, 174, 96));
            Msg.Visibility = Visibility.Visible;
        }
    }
}
