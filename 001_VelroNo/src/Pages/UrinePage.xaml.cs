using System;
using System.Windows;
using System.Windows.Controls;
using VelroNo.Shared.Database;
using VelroNo.Shared.Models;
using VelroNo.Shared.Pdf;
using VelroNo.Shared.Localization;
using VelroNo.Helpers;

namespace VelroNo.Pages
{
    public partial class UrinePage : Page
    {
        private readonly DatabaseService _db  = new();
        private readonly PdfService      _pdf = new();

        // الحقول التي يملؤها MainWindow.NavigateToWithPatient عند الدخول من قائمة الانتظار
        public TextBox  PatientName   => Fields.PatientName;
        public TextBox  PatientAge    => Fields.PatientAge;
        public ComboBox PatientGender => Fields.PatientGender;
        public TextBox  PatientPhone  => Fields.PatientPhone;

        public UrinePage()
        {
            InitializeComponent();
            // The bound boxes show the defaults of a new UrineResult, a normal report.
            ResultForm.DataContext = new UrineResult();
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

        // -- زر الحفظ والطباعة --
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var p = Fields.Read();
            if (p == null) return;

            try
            {
                var patient = _db.GetOrCreatePatient(p.Name, p.Age, p.Gender, p.Phone, p.Doctor, p.AgeUnit);
                var visit   = _db.AddVisit(patient.Id, VisitTypes.Urine);
                var urine   = (UrineResult)ResultForm.DataContext;
                urine.VisitId = visit.Id;
                _db.AddUrineResult(urine);
                _db.LogAction(ActionTypes.Add,
                    $"اضافة زيارة بول رقم {visit.Id} للمريض {p.Name} ({Patient.FormatAge(p.Age, p.AgeUnit)})");
                _pdf.PrintUrineReport(visit.Id, p.Name, visit.VisitDate, p.Age, p.Gender, urine, p.AgeUnit);

                ResultForm.DataContext = new UrineResult();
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
