using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelroNo.Shared.Database;
using VelroNo.Shared.Lis;
using VelroNo.Shared.Models;
using VelroNo.Shared.Localization;
using VelroNo.Helpers;
using VelroNo.Windows;

namespace VelroNo.Pages
{
    /// <summary>
    /// قائمة الانتظار: المرضى المنتظرون، نتائج الأجهزة بانتظار المراجعة، وزيارات اليوم.
    /// </summary>
    public partial class WaitingPage : Page
    {
        private readonly DatabaseService _db = new();

        public WaitingPage()
        {
            InitializeComponent();
            // The three tables are read again every time the page becomes visible.
            IsVisibleChanged += (_, __) =>
            {
                if (IsVisible)
                {
                    LoadWaiting();
                    LoadPending();
                    LoadVisits();
                }
            };
            Loaded += (_, __) =>
            {
                ApplyLanguage();
                LocalizationManager.LanguageChanged += ApplyLanguage;
                PendingQueue.Changed += OnPendingChanged;
            };
            // Detaches from both static events so they do not keep calling this page after it
            // unloads.
            Unloaded += (_, __) =>
            {
                LocalizationManager.LanguageChanged -= ApplyLanguage;
                PendingQueue.Changed -= OnPendingChanged;
            };
        }

        // -- ترجمة الصفحة حسب اللغة الحالية --
        private void ApplyLanguage()
        {
            FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            PageLocalizationHelper.Apply(this);
            // The visit type labels are built in the current language.
            LoadVisits();
        }

        // Changed may be raised off the UI thread, so the reload is posted to the dispatcher.
        private void OnPendingChanged() => Dispatcher.BeginInvoke(new Action(LoadPending));

        private void LoadWaiting() => WaitingGrid.ItemsSource = WaitingQueue.All.ToList();

        private void LoadPending() => PendingGrid.ItemsSource = PendingQueue.GetAll().Select(PendingRow.From).ToList();

        private void LoadVisits()
        {
            VisitsGrid.ItemsSource = _db.GetTodayVisits().Select(v => new VisitRow
            {
                Id          = v.Id,
                PatientName = v.Patient?.Name ?? string.Empty,
                TypeRaw     = v.VisitType,
                TypeLabel   = v.VisitType switch
                {
                    VisitTypes.Blood => LocalizationManager.Get("WtTypeBlood"),
                    VisitTypes.Urine => LocalizationManager.Get("WtTypeUrine"),
                    VisitTypes.Stool => LocalizationManager.Get("WtTypeStool"),
                    VisitTypes.Sfa   => "SFA",
                    _                => v.VisitType
                },
                Date        = v.VisitDate,
                DateText    = v.VisitDate.ToString("hh:mm tt"),
                Gender      = v.Patient?.Gender ?? string.Empty,
                Age         = v.Patient?.Age ?? 0,
                Doctor      = v.Patient?.Doctor ?? string.Empty,
                Phone       = v.Patient?.Phone ?? string.Empty
            }).ToList();
        }

        private static void RefreshBadge()
        {
            if (Application.Current.MainWindow is MainWindow mw)
                mw.RefreshQueueBadge();
        }

        // -- إدخال: يفتح صفحة نوع الزيارة مملوءة ببيانات المريض --
        private void BtnEnter_Click(object sender, RoutedEventArgs e)
        {
            if (WaitingGrid.SelectedItem is WaitingPatient p && Application.Current.MainWindow is MainWindow mw)
                mw.NavigateToWithPatient(p);
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (WaitingGrid.SelectedItem is not WaitingPatient p) return;
            if (MessageBox.Show(string.Format(LocalizationManager.Get("WtConfirmDelete"), p.Name), "VelroNo",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            WaitingQueue.Remove(p.Id);
            _db.LogAction(ActionTypes.Delete, $"حذف {p.Name} من قائمة الانتظار");
            RefreshBadge();
            LoadWaiting();
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            new AddToQueueWindow { Owner = Application.Current.MainWindow }.ShowDialog();
            RefreshBadge();
            LoadWaiting();
        }

        // -- مراجعة نتيجة جهاز: تُحفظ في AutoResultWindow ثم تخرج من الطابور --
        private void BtnOpenPending_Click(object sender, RoutedEventArgs e)
        {
            if (PendingGrid.SelectedItem is not PendingRow row) return;
            var p = row.Item;
            var msg = new Hl7Message
            {
                PatientName = p.PatientName,
                SampleId    = p.SampleId,
                SampleDate  = p.ArrivedAt,
                Results     = p.Results
            };
            // The device's driver maps its codes. A device whose driver was removed maps none, so
            // the window saves nothing and the result stays queued.
            var driver = DeviceDriver.LoadAll().FirstOrDefault(d => d.Device == p.DeviceName)
                         ?? new DeviceDriver { Device = p.DeviceName };

            var win = new AutoResultWindow(msg, driver) { Owner = Application.Current.MainWindow };
            win.ShowDialog();
            if (win.WasSaved)
            {
                PendingQueue.Remove(p.Id);
                LoadVisits();
            }
        }

        private void BtnDiscardPending_Click(object sender, RoutedEventArgs e)
        {
            if (PendingGrid.SelectedItem is not PendingRow row) return;
            if (MessageBox.Show(string.Format(LocalizationManager.Get("WtConfirmDiscard"), row.DisplayName), "VelroNo",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            PendingQueue.Remove(row.Item.Id);
            _db.LogAction(ActionTypes.Delete, $"تجاهل نتيجة الجهاز {row.DeviceName} للعينة {row.DisplayName}");
        }
    }
}
