/*
 * Shows the results of one incoming HL7 message, lets the user confirm the patient's details, then
 * stores and prints them. The constructor fills the list and the status line. SaveResult finds or
 * creates the patient and opens a visit. It then maps each device test code to a stored test,
 * writes the mapped results and prints a blood report. WasSaved tells the caller whether anything
 * was stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using VelroNo.Shared.Database;
using VelroNo.Shared.Lis;
using VelroNo.Shared.Models;
using VelroNo.Shared.Pdf;

namespace VelroNo.Windows;

public class ResultDisplayRow
{
    public string TestName { get; set; }
    public string Value { get; set; }
    public string Unit { get; set; }
    public string ReferenceRange { get; set; }
    public string Flag { get; set; }
    /// <summary>
    /// H and HH share one colour, L and LL share another, and any other flag, including null or
    /// empty, gets the third.
    /// </summary>
    public string FlagColor => Flag switch
    {
        "H" or "HH" => "#FFE74C3C",
        "L" or "LL" => "#FF3498DB",
        _ => "#FF27AE60"
    };
    public string FlagText => Flag switch
    {
        "H" => "High",
        "L" => "Low",
        "HH" => "Hi!",
        "LL" => "Lo!",
        _ => "OK"
    };
}

public partial class AutoResultWindow : Window
{
    private readonly DatabaseService _db = new();
    private readonly PdfService _pdf = new();
    private readonly Hl7Message _msg;
    private readonly DeviceDriver _driver;
    private bool _handled;

    /// <summary>
    /// Set only after the results are written and the report is printed.
    /// </summary>
    public bool WasSaved { get; private set; }

    public AutoResultWindow(Hl7Message msg, DeviceDriver driver)
    {
        InitializeComponent();
        _msg = msg;
        _driver = driver;

        DeviceText.Text = "الجهاز: " + driver.Device + "   |   التحاليل: " + msg.Results.Count;
        var patName = msg.PatientName;
        // A name that starts with S in any case and is under six characters, such as "S123", is
        // shown blank, while "S123456" is kept.
        if (patName.StartsWith("S", StringComparison.OrdinalIgnoreCase) && patName.Length < 6)
            patName = string.Empty;
        NameBox.Text = patName;
        SampleIdText.Text = msg.SampleId;

        var rows = msg.Results.Select(r => new ResultDisplayRow
        {
            TestName = r.TestName,
            Value = r.Value,
            Unit = r.Unit,
            ReferenceRange = r.ReferenceRange,
            Flag = r.Flag
        }).ToList();
        ResultsList.ItemsSource = rows;

        // Counts rows flagged H, HH, L or LL, so flags H, N and LL give 2 and the warning text.
        var abnormalCount = rows.Count(r => r.Flag is "H" or "HH" or "L" or "LL");
        StatusText.Text = abnormalCount > 0 ? $"تنبيه: {abnormalCount} نتيجة شاذة" : "كل النتائج طبيعية";

        Loaded += (s, e) =>
        {
            NameBox.SelectAll();
            // Focus goes to the name box when it is blank, otherwise straight to the age box.
            if (NameBox.Text.Length == 0) NameBox.Focus(); else AgeBox.Focus();
        };
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e) => SaveResult();
    private void BtnIgnore_Click(object sender, RoutedEventArgs e) { _handled = true; WasSaved = false; Close(); }

    private void SaveResult()
    {
        // _handled is claimed before any database work, so a second click cannot create a second
        // visit.
        if (_handled) return;
        _handled = true;
        try
        {
            var patName = NameBox.Text.Trim();
            // Falls back to the message's own name, even one blanked for display, then to a label
            // built from the sample id.
            if (patName.Length == 0) patName = _msg.PatientName;
            if (patName.Length == 0) patName = "مريض " + _msg.SampleId;

            int age;
            int.TryParse(AgeBox.Text.Trim(), out age);
            var gender = GenderBox.SelectedIndex == 1 ? "أنثى" : "ذكر";

            var patient = _db.GetOrCreatePatient(patName, age, gender, "", "", "سنة");
            // The visit exists before any mapping, so it must be deleted below if no result maps.
            var visit = _db.AddVisit(patient.Id, "BLOOD");

            var tests = _db.GetAllTests();
            var dbResults = new List<Shared.Models.Result>();
            foreach (var r in _msg.Results)
            {
                // The driver maps the code to a name, which is then matched case-insensitively
                // against the stored tests; a miss at either step logs the code and skips the
                // result.
                var mappedName = _driver.MapTestNameOrNull(r.TestCode);
                if (mappedName == null)
                {
                    UnknownCodeLog.Record(_driver.Device, r.TestCode, r.Value, r.Unit);
                    continue;
                }

                var test = tests.FirstOrDefault(t => t.Name.Equals(mappedName, StringComparison.OrdinalIgnoreCase));
                if (test == null)
                {
                    UnknownCodeLog.Record(_driver.Device, r.TestCode, r.Value, r.Unit);
                    continue;
                }

                dbResults.Add(new Shared.Models.Result
                {
                    VisitId = visit.Id,
                    TestId = test.Id,
                    ResultValue = r.Value,
                    IsAbnormal = r.Flag == "H" || r.Flag == "HH" ? AbnormalFlags.High : (r.Flag == "L" || r.Flag == "LL" ? AbnormalFlags.Low : AbnormalFlags.Normal)
                });
            }

            if (dbResults.Count == 0)
            {
                _db.DeleteVisit(visit.Id);
                MessageBox.Show("All device codes are unmapped — nothing saved.\nMap codes in the Devices page.",
                    "VelroNo", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Cleared so that Save can be pressed again while the window stays open.
                _handled = false;
                return;
            }

            _db.AddResults(dbResults);
            _db.LogAction("اضافة", "Auto result from " + _driver.Device + " — visit: " + visit.Id
                + " — patient: " + patName + " — tests: " + dbResults.Count);

            // Re-read from the database so the printed report uses the stored rows.
            var visitResults = _db.GetResultsByVisit(visit.Id);
            _pdf.PrintBloodReport(visit.Id, patName, visit.VisitDate, age, gender, visitResults, true, "سنة");

            WasSaved = true;
            Close();
        }
        catch (Exception ex)
        {
            // A failure at any step shows the error and closes the window with WasSaved still
            // false.
            MessageBox.Show("خطأ في حفظ النتيجة:\n" + ex.Message, "VelroNo", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
    private void BtnClose_Click(object sender, RoutedEventArgs e) { _handled = true; WasSaved = false; Close(); }
    protected override void OnClosed(EventArgs e) { base.OnClosed(e); }
}
