using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VelroNo.Shared.Database;
using VelroNo.Shared.Lis;
using VelroNo.Shared.Models;
using VelroNo.Shared.Localization;
using VelroNo.Helpers;
using VelroNo.Windows;

namespace VelroNo.Pages
{
    public partial class DevicesPage : Page
    {
        private readonly DatabaseService _db = new();

        // القيم المخزنة في ملف الجهاز بترتيب عناصر القوائم؛ النص الظاهر للعرض فقط.
        private static readonly string[] Types          = { "CBC", "Chemistry", "Immunoassay", "Urine" };
        private static readonly string[] Protocols      = { "HL7", "ASTM" };
        private static readonly string[] Modes          = { ConnectionModes.Listen, ConnectionModes.Connect, ConnectionModes.Serial };
        private static readonly string[] Parities       = { "None", "Even", "Odd" };
        private static readonly string[] StopBitsValues = { "One", "Two", "OnePointFive" };

        /// <summary>
        /// Text of the map button in each unknown-code row; the rows are rebuilt on a language change,
        /// so the button follows the language.
        /// </summary>
        public static string MapText => LocalizationManager.Get("DevMap");

        /// <summary>Null while the form holds a new driver.</summary>
        private DeviceDriver? _editing;
        private readonly ObservableCollection<MappingRow> _mapping = new();

        public DevicesPage()
        {
            InitializeComponent();
            MappingGrid.ItemsSource = _mapping;
            ClearForm();
            // The connection log follows LisTrace only while the page is shown.
            Loaded += (_, __) =>
            {
                ApplyLanguage();
                LisTrace.Changed += OnTraceChanged;
                LoadTrace();
            };
            LocalizationManager.LanguageChanged += ApplyLanguage;
            Unloaded += (_, __) =>
            {
                LocalizationManager.LanguageChanged -= ApplyLanguage;
                LisTrace.Changed -= OnTraceChanged;
            };
        }

        // -- ترجمة الصفحة حسب اللغة الحالية --
        private void ApplyLanguage()
        {
            FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            PageLocalizationHelper.Apply(this);
            // Type labels, mapping counts and the map buttons carry localized text, so the rows are rebuilt.
            LoadDevices();
            LoadUnknown();
        }

        // ===== الأجهزة =====
        private void LoadDevices()
        {
            var status = LisManager.GetStatus();
            DevicesGrid.ItemsSource = DeviceDriver.LoadAll()
                .Select(d => DeviceRow.From(d, status.Any(s => s.device == d.Device && s.running)))
                .ToList();
        }

        private void DevicesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DevicesGrid.SelectedItem is not DeviceRow { Driver: { } d }) return;
            _editing = d;
            FillForm(d);
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e) => ClearForm();

        private void ClearForm()
        {
            _editing = null;
            DevicesGrid.SelectedItem = null;
            FillForm(new DeviceDriver());
        }

        private void FillForm(DeviceDriver d)
        {
            DeviceNameBox.Text          = d.Device;
            DevTypeCombo.SelectedIndex  = Array.IndexOf(Types, d.Type);
            ProtocolCombo.SelectedIndex = Array.IndexOf(Protocols, d.Protocol);
            ModeCombo.SelectedIndex     = Math.Max(0, Array.IndexOf(Modes, d.Mode));
            LocalPortBox.Text           = d.Port.ToString();
            RemoteIpBox.Text            = d.RemoteIp;
            RemotePortBox.Text          = d.RemotePort.ToString();
            ComPortBox.Text             = d.ComPort;
            BaudBox.Text                = d.BaudRate.ToString();
            DataBitsBox.Text            = d.DataBits.ToString();
            ParityCombo.SelectedIndex   = Math.Max(0, Array.IndexOf(Parities, d.Parity));
            StopBitsCombo.SelectedIndex = Math.Max(0, Array.IndexOf(StopBitsValues, d.StopBits));
            _mapping.Clear();
            foreach (var m in d.Mapping)
                _mapping.Add(new MappingRow { Code = m.Key, TestName = m.Value });
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string name = DeviceNameBox.Text.Trim();
            if (name.Length == 0) { Warn(LocalizationManager.Get("DevNameRequired")); return; }

            // An unchosen item or a number that does not parse keeps the driver's value.
            var d = _editing ?? new DeviceDriver();
            d.Device     = name;
            d.Type       = Pick(DevTypeCombo, Types, d.Type);
            d.Protocol   = Pick(ProtocolCombo, Protocols, d.Protocol);
            d.Mode       = Pick(ModeCombo, Modes, d.Mode);
            d.Port       = Num(LocalPortBox, d.Port);
            d.RemoteIp   = RemoteIpBox.Text.Trim();
            d.RemotePort = Num(RemotePortBox, d.RemotePort);
            d.ComPort    = ComPortBox.Text.Trim();
            d.BaudRate   = Num(BaudBox, d.BaudRate);
            d.DataBits   = Num(DataBitsBox, d.DataBits);
            d.Parity     = Pick(ParityCombo, Parities, d.Parity);
            d.StopBits   = Pick(StopBitsCombo, StopBitsValues, d.StopBits);
            // A row still being typed in is committed into the list first.
            MappingGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Rows without a code are dropped; a code entered twice keeps its last test.
            d.Mapping = _mapping.Where(m => (m.Code ?? "").Trim().Length > 0)
                .GroupBy(m => m.Code.Trim())
                .ToDictionary(g => g.Key, g => (g.Last().TestName ?? "").Trim());

            try
            {
                d.Save();
                _db.LogAction(_editing == null ? ActionTypes.Add : ActionTypes.Edit, $"حفظ الجهاز {d.Device}");
                LoadDevices();
                ClearForm();
                Info(LocalizationManager.Get("DevSaved"));
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_editing == null) { Warn(LocalizationManager.Get("DevSelect")); return; }
            if (MessageBox.Show(LocalizationManager.Get("DevConfirmDelete") + _editing.Device, "VelroNo",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            _editing.Delete();
            _db.LogAction(ActionTypes.Delete, $"حذف الجهاز {_editing.Device}");
            LoadDevices();
            ClearForm();
        }

        private void BtnRestart_Click(object sender, RoutedEventArgs e)
        {
            int started = LisManager.Restart();
            LoadDevices();
            MessageBox.Show(LocalizationManager.Get("DevRestarted") + started, "VelroNo",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnDiscover_Click(object sender, RoutedEventArgs e)
        {
            var win = new AutoDiscoveryWindow { Owner = Window.GetWindow(this) };
            win.ShowDialog();
            if (win.DevicesAdded) LoadDevices();
        }

        // ===== الرموز غير المعروفة =====
        private void LoadUnknown()
        {
            var tests = _db.GetAllTests().Select(t => t.Name).ToList();
            UnknownGrid.ItemsSource = UnknownCodeLog.GetAll().Select(c => new UnknownRow
            {
                Device = c.Device, Code = c.Code, SampleValue = c.SampleValue, Unit = c.Unit,
                AvailableTests = tests
            }).ToList();
        }

        private void BtnRefreshUnknown_Click(object sender, RoutedEventArgs e) => LoadUnknown();

        // -- ربط رمز غير معروف بتحليل: يضاف لربط جهازه ويحذف من السجل --
        private void BtnMapUnknown_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not UnknownRow row) return;
            if (string.IsNullOrEmpty(row.SelectedTest)) { Warn(LocalizationManager.Get("DevSelectTest")); return; }
            var d = DeviceDriver.LoadAll().FirstOrDefault(x => x.Device == row.Device);
            if (d == null) { Warn(LocalizationManager.Get("DevDriverMissing")); return; }
            try
            {
                d.Mapping[row.Code] = row.SelectedTest;
                d.Save();
                UnknownCodeLog.Remove(row.Device, row.Code);
                _db.LogAction(ActionTypes.Edit, $"ربط الرمز {row.Code} بالتحليل {row.SelectedTest} للجهاز {row.Device}");
                LoadUnknown();
                LoadDevices();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        // ===== سجل الاتصال =====
        // Changed can be raised on a receiver's thread, so the list is refreshed on the UI thread.
        private void OnTraceChanged() => Dispatcher.BeginInvoke(new Action(LoadTrace));

        private void LoadTrace() => TraceList.ItemsSource = LisTrace.GetAll();

        private void BtnSaveTrace_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Filter   = "Text|*.txt",
                FileName = $"VelroNo_LIS_{DateTime.Now:yyyy-MM-dd_HHmm}.txt"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                File.WriteAllText(dlg.FileName, LisTrace.BuildReport(), Encoding.UTF8);
                Info(LocalizationManager.Get("DevTraceSaved"));
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void BtnClearTrace_Click(object sender, RoutedEventArgs e) => LisTrace.Clear();

        // ===== مساعدات =====
        private static string Pick(ComboBox box, string[] values, string current)
            => box.SelectedIndex >= 0 ? values[box.SelectedIndex] : current;

        private static int Num(TextBox box, int current)
            => int.TryParse(box.Text.Trim(), out int v) ? v : current;

        private static void Info(string text)
            => MessageBox.Show(text, "VelroNo", MessageBoxButton.OK, MessageBoxImage.Information);

        private static void Warn(string text)
            => MessageBox.Show(text, "VelroNo", MessageBoxButton.OK, MessageBoxImage.Warning);

        private static void ShowError(Exception ex)
            => MessageBox.Show(LocalizationManager.Get("Error") + ": " + ex.Message, "VelroNo",
                MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
