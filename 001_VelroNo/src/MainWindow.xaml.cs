/*
 * Hosts the application shell: a maximized window whose frame shows one page at a time, chosen by
 * a string key, with a top bar holding a clock, a license badge, a waiting-queue badge and
 * role-dependent buttons. NavigateTo is the entry point for page changes; it applies permission
 * checks, then builds each page through CreatePage and reuses it from the _pages cache.
 * PreloadPages fills the same cache in the background. Language changes re-run ApplyLanguage,
 * which uses _currentPageKey to retitle the visible page.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using VelroNo.Pages;
using VelroNo.Shared.Database;
using VelroNo.Shared.Licensing;
using VelroNo.Shared.Localization;
using VelroNo.Shared.Security;
using VelroNo.Windows;

namespace VelroNo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Ticks on the UI thread, so its handler can write the clock text blocks directly.
    /// </summary>
    private readonly DispatcherTimer _clockTimer = new();
    /// <summary>
    /// Entries are added on first visit or by preloading and never removed here, so each key maps
    /// to one reused page.
    /// </summary>
    private readonly Dictionary<string, Page> _pages = new();
    private string _currentPageKey = string.Empty;

    public MainWindow()
    {
        InitializeComponent();
        WindowState = WindowState.Maximized;
        SetupClock();
        SetupLicenseUi();
        SetupUserUi();
        // Language text is applied once here and again on every LanguageChanged event.
        ApplyLanguage();
        LocalizationManager.LanguageChanged += ApplyLanguage;
        // The dashboard is built synchronously here; PreloadPages only queues work, so the heavier
        // pages are built later when the dispatcher is idle.
        NavigateTo("Dashboard");
        PreloadPages();
    }

    private void ApplyLanguage()
    {
        Func<string, string> t = LocalizationManager.Get;
        // Right-to-left languages mirror the whole root grid, and the home arrow below flips to
        // match.
        RootGrid.FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        BtnUsersText.Text = t("UserManagement");
        BtnTutorialsText.Text = t("Tutorials");
        BtnWaitingText.Text = t("Waiting");
        BtnHomeText.Text = t("BackToHome");
        BtnHomeArrow.Text = LocalizationManager.IsLTR ? "→" : "←";
        // The indicator is visible only off the dashboard, so the title is refreshed only when a
        // page title is actually shown.
        if (NavIndicator.Visibility == Visibility.Visible)
            CurrentPageTitle.Text = GetPageTitle(_currentPageKey);
    }

    private string GetPageTitle(string key)
    {
        Func<string, string> t = LocalizationManager.Get;
        // Dashboard and any unknown key map to an empty title.
        return key switch
        {
            "Blood"    => t("BloodTests"),
            "Urine"    => t("UrineAnalysis"),
            "Stool"    => t("StoolAnalysis"),
            "Sfa"      => t("SemenAnalysis"),
            "History"  => t("PatientArchive"),
            "Activity" => t("ActivityLog"),
            "Settings" => t("Settings"),
            "Backup"   => t("Backup"),
            "Reports"  => t("Reports"),
            "Devices"  => t("LabDevices"),
            "Waiting"  => t("WaitingQueue"),
            "Tutorials"=> t("Tutorials"),
            "Users"    => t("UserManagement"),
            _          => string.Empty
        };
    }

    private void SetupUserUi()
    {
        // Evaluated once at construction; a later change to the admin flag does not update the
        // button, though NavigateTo checks it again.
        BtnUsers.Visibility = UserService.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetupClock()
    {
        // Filled immediately so the clock is not blank during the first second before the timer
        // ticks.
        UpdateClock();
        _clockTimer.Interval = TimeSpan.FromSeconds(1);
        _clockTimer.Tick += (_, _) => UpdateClock();
        _clockTimer.Start();
    }

    private void UpdateClock()
    {
        var now = DateTime.Now;
        // 12-hour format with the current culture's designator, e.g. 14:05:09 shows as 02:05:09
        // followed by the PM designator.
        ClockTime.Text = now.ToString("hh:mm:ss tt");
        ClockDate.Text = now.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Public so it can be rerun after activation; it reads the status stored on App rather than
    /// re-checking the license.
    /// </summary>
    public void SetupLicenseUi()
    {
        var status = VelroNo.App.LicenseStatus;

        switch (status)
        {
            // Case order matters: an OK status with a license type other than MONTHLY or LIFETIME
            // matches neither guard and falls to the default not-activated badge.
            case ActivationStatus.OK when LicenseEngine.CurrentLicenseType == "MONTHLY":
                LicenseBadge.Background = new SolidColorBrush(Color.FromRgb(124, 232, 164));
                LicenseBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(14, 90, 42));
                LicenseBadgeText.Text = "شهري";
                TrialBar.Visibility = Visibility.Collapsed;
                break;

            case ActivationStatus.OK when LicenseEngine.CurrentLicenseType == "LIFETIME":
                LicenseBadge.Background = new SolidColorBrush(Color.FromRgb(39, 174, 96));
                LicenseBadgeText.Foreground = new SolidColorBrush(Colors.White);
                LicenseBadgeText.Text = "دائمي";
                TrialBar.Visibility = Visibility.Collapsed;
                break;

            case ActivationStatus.TrialActive:
                LicenseBadge.Background = new SolidColorBrush(Color.FromRgb(241, 196, 15));
                LicenseBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(90, 70, 0));
                LicenseBadgeText.Text = "تجريبي";
                TrialBar.Visibility = Visibility.Visible;
                TrialBarText.Text = "النسخة التجريبية — متبقي " + LicenseEngine.TrialDaysLeft + " أيام";
                break;

            default:
                LicenseBadge.Background = new SolidColorBrush(Color.FromRgb(231, 76, 60));
                LicenseBadgeText.Foreground = new SolidColorBrush(Colors.White);
                LicenseBadgeText.Text       = "غير مفعل";
                TrialBar.Visibility         = Visibility.Collapsed;
                break;
        }
    }

    private void BtnActivateNow_Click(object sender, RoutedEventArgs e)
    {
        var win = new ActivationWindow(VelroNo.App.LicenseStatus) { Owner = this };
        // ShowDialog blocks until the activation window closes; the status is re-checked and the
        // badge redrawn only when it reports success.
        win.ShowDialog();
        if (win.Activated)
        {
            VelroNo.App.LicenseStatus = LicenseEngine.CheckActivation();
            SetupLicenseUi();
        }
    }

    private void BtnWaitingQueue_Click(object sender, RoutedEventArgs e)
    {
        NavigateTo("Waiting");
    }

    public void RefreshQueueBadge()
    {
        int count = Shared.Models.WaitingQueue.Count;
        // Zero hides the badge entirely rather than showing 0.
        if (count == 0)
        {
            QueueBadge.Visibility = Visibility.Collapsed;
            return;
        }
        QueueBadge.Visibility = Visibility.Visible;
        QueueBadgeText.Text = count.ToString();
    }

    public void NavigateToWithPatient(Shared.Models.WaitingPatient patient)
    {
        // NavigateTo may refuse the page; the fill below then only runs if the frame already shows
        // a page of the matching type.
        NavigateTo(patient.VisitType);
        // Deferred to Loaded priority so the frame has finished switching content before its
        // fields are written.
        Dispatcher.BeginInvoke(() =>
        {
            // Each branch needs both the page type and the VisitType to match; only the blood page
            // also receives doctor, queue id and test list and takes focus.
            if (ContentFrame.Content is BloodTestsPage bp && patient.VisitType == "Blood")
            {
                bp.PatientName.Text   = patient.Name;
                bp.PatientAge.Text    = patient.Age.ToString();
                // Gender is matched against one literal; any other value selects index 0.
                bp.PatientGender.SelectedIndex = patient.Gender == "أنثى" ? 1 : 0;
                bp.PatientPhone.Text  = patient.Phone;
                bp.PatientDoctor.Text = patient.Doctor;
                bp.WaitingPatientId   = patient.Id;
                bp.LoadTestsByNames(patient.TestNames);
                bp.PatientName.Focus();
            }
            else if (ContentFrame.Content is UrinePage up && patient.VisitType == "Urine")
            {
                up.PatientName.Text = patient.Name;
                up.PatientAge.Text  = patient.Age.ToString();
                up.PatientGender.SelectedIndex = patient.Gender == "أنثى" ? 1 : 0;
                up.PatientPhone.Text = patient.Phone;
            }
            else if (ContentFrame.Content is StoolPage sp && patient.VisitType == "Stool")
            {
                sp.PatientName.Text = patient.Name;
                sp.PatientAge.Text  = patient.Age.ToString();
                sp.PatientGender.SelectedIndex = patient.Gender == "أنثى" ? 1 : 0;
                sp.PatientPhone.Text = patient.Phone;
            }
            else if (ContentFrame.Content is SfaPage sfap && patient.VisitType == "Sfa")
            {
                sfap.PatientName.Text = patient.Name;
                sfap.PatientAge.Text  = patient.Age.ToString();
                sfap.PatientGender.SelectedIndex = patient.Gender == "أنثى" ? 1 : 0;
                sfap.PatientPhone.Text = patient.Phone;
            }
            RefreshQueueBadge();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// An unknown key falls back to a new DashboardPage, which NavigateTo caches under that unknown
    /// key, separate from the Dashboard entry.
    /// </summary>
    private Page CreatePage(string key) => key switch
    {
        "Dashboard" => new DashboardPage(),
        "Blood"     => new BloodTestsPage(),
        "Urine"     => new UrinePage(),
        "Stool"     => new StoolPage(),
        "Sfa"       => new SfaPage(),
        "History"   => new HistoryPage(),
        "Activity"  => new ActivityLogPage(),
        "Settings"  => new SettingsPage(),
        "Backup"    => new BackupPage(),
        "Reports"   => new ReportsPage(),
        "Devices"   => new DevicesPage(),
        "Waiting"   => new WaitingPage(),
        "Tutorials" => new TutorialsPage(),
        "Users"     => new UsersPage(),
        _           => new DashboardPage()
    };

    public void NavigateTo(string key)
    {
        // Multi-layer permission gate
        if (key == "Users" && !UserService.IsAdmin)
        {
            MessageBox.Show(LocalizationManager.Get("NoPermission"),
                "VelroNo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Protected pages require admin PIN
        if (PinGuard.IsProtected(key))
        {
            // Non-admins are refused outright; admins must still pass the PIN dialog, and
            // cancelling or closing it leaves Granted false and aborts navigation.
            if (!UserService.IsAdmin)
            {
                MessageBox.Show(
                    LocalizationManager.Get("NoPermission") + "\n" + LocalizationManager.Get("ContactManager"),
                    LocalizationManager.Get("Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var gate = new AccessDeniedWindow { Owner = this };
            gate.ShowDialog();
            if (!gate.Granted) return;
        }

        if (!_pages.TryGetValue(key, out var page))
        {
            page = CreatePage(key);
            _pages[key] = page;
        }

        ContentFrame.Navigate(page);
        // Recorded after navigation so ApplyLanguage can retitle this page on a later language
        // change.
        _currentPageKey               = key;
        if (key == "Dashboard")
        {
            NavIndicator.Visibility = Visibility.Collapsed;
        }
        else
        {
            NavIndicator.Visibility       = Visibility.Visible;
            CurrentPageTitle.Text         = GetPageTitle(key);
        }
    }

    private void PreloadPages()
    {
        string[] heavyPages = { "Blood", "Sfa", "History", "Urine", "Stool" };
        foreach (var key in heavyPages)
        {
            // Each page is queued separately at ApplicationIdle priority, so the window stays
            // responsive between builds.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
            {
                // The ContainsKey check keeps a page the user already opened from being replaced;
                // a failed build is swallowed and NavigateTo builds it on first visit.
                try { if (!_pages.ContainsKey(key)) _pages[key] = CreatePage(key); }
                catch { /* preloading failure is non-fatal */ }
            });
        }
    }

    // ── Topbar button handlers ─────────────────────────────

    private void BtnUsers_Click(object sender, RoutedEventArgs e) => NavigateTo("Users");

    private void BtnTutorials_Click(object sender, RoutedEventArgs e) =>
        NavigateTo("Tutorials");

    private void BtnHome_Click(object sender, RoutedEventArgs e) => NavigateTo("Dashboard");
}
