using VelroNo.Shared.Database;
using VelroNo.Shared.Licensing;
using System;
using System.Windows;
using System.Windows.Threading;
using VelroNo.Windows;

namespace VelroNo
{
    public partial class App : Application
    {
        public static ActivationStatus LicenseStatus { get; set; }

        /// <summary>
        /// True لأثناء إعادة التشغيل بعد استعادة نسخة احتياطية،
        /// حتى لا تعرض نافذة 'حفظ نسخة قبل الخروج' فوق نافذة الاستعادة.
        /// </summary>
        public static bool IsRestartingForRestore { get; set; }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // ===== منع الـ Crash غير المُعالج =====
            // نمنع الإغلاق الفجائي نهائياً، تظهر رسالة خطأ بدل الاختفاء المفاجئ.
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Marking the exception as handled keeps the app running. It only covers exceptions
            // raised on the UI dispatcher; failures inside Task.Run come back at the await and
            // reach the catch below.
            this.DispatcherUnhandledException += (s, args) =>
            {
                MessageBox.Show("حدث خطا غير متوقع:\n" + args.Exception.Message, "VelroNo", MessageBoxButton.OK, MessageBoxImage.Error);
                args.Handled = true; // نمنع الإغلاق
            };

            // شاشة التحميل
            var splash = new SplashWindow();
            splash.Show();

            try
            {
                // تهيئة قاعدة البيانات في الخلفية (إنشاء الجداول + مدير افتراضي + نسخة يومية تلقائية)
                splash.SetStatus("جاري تجهيز قاعدة البيانات...");
                // Work runs off the UI thread so the splash can keep repainting. A failed daily
                // backup is swallowed so it never blocks startup.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    DbInitializer.Initialize();
                    new UserService().EnsureDefaultAdmin();
                    // نسخة احتياطية يومية تلقائية
                    try { BackupService.RunDailyBackup(); } catch { }
                });

                // فحص التفعيل
                splash.SetStatus("جاري فحص الترخيص...");
                LicenseStatus = LicenseEngine.CheckActivation();

                // The range test depends on the numeric order of ActivationStatus. Reordering that
                // enum changes which statuses force the activation window.
                if (LicenseStatus == ActivationStatus.FirstRun ||
                    (LicenseStatus >= ActivationStatus.TrialExpired && LicenseStatus <= ActivationStatus.Corrupt))
                {
                    // نغلق السبلاش فقط عند عرض نافذة التفعيل (نافذة أساسية)
                    splash.Close();
                    var act = new ActivationWindow(LicenseStatus);
                    act.ShowDialog();

                    if (!act.Activated)
                    {
                        // An explicit Shutdown is required because ShutdownMode is
                        // OnExplicitShutdown. Closing the last window here would not end the
                        // process.
                        Shutdown();
                        return;
                    }

                    // نعيد فحص الحالة بعد التفعيل
                    LicenseStatus = LicenseEngine.CheckActivation();
                }

                // لا نغلق السبلاش إلا إذا لم نغلقه من قبل (لا إغلاق مزدوج)
                if (splash.IsVisible) splash.Close();

                // عرض شاشة الدخول
                var login = new LoginWindow();
                login.ShowDialog();

                if (!login.LoggedIn)
                {
                    // ملغى الدخول -> نغلق التطبيق
                    Shutdown();
                    return;
                }

                // عرض النافذة الرئيسية
                var main = new MainWindow();
                // WPF makes the first window created (the splash) the MainWindow. It must be
                // reassigned before switching to OnMainWindowClose, or closing this window would
                // not end the app.
                this.MainWindow = main;
                main.Show();

                // نرجع للسلوك الافتراضي بعد تسجيل الدخول: غلق التطبيق عند إغلاق النافذة الرئيسية
                this.ShutdownMode = ShutdownMode.OnMainWindowClose;

                // Online LIS Receiver
                LisManager.Initialize(main);
            }
            catch (Exception ex)
            {
                // نغلق السبلاش إن كان مفتوحاً
                if (splash.IsVisible) splash.Close();
                MessageBox.Show($"خطأ في بدء التشغيل:\n{ex.Message}", "VelroNo", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }

        /// <summary>
        /// This runs on every Shutdown, including the early exits after cancelled activation or
        /// login. The file check skips the prompt when no database exists.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // ===== نسخة احتياطية + تفريغ WAL قبل الإغلاق =====
            try
            {
                // الخطوة 1: اطلب من المستخدم حفظ نسخة قبل الخروج
                if (!IsRestartingForRestore
                    && System.IO.File.Exists(VelroNo.Shared.Database.VelroNoDbContext.DbPath)
                    && MessageBox.Show(
                        "هل تريد حفظ نسخة احتياطية قبل الخروج؟",
                        "VelroNo — قبل الخروج",
                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                {
                    try
                    {
                        // نفرّغ WAL أولاً حتى تحتوي النسخة على كل آخر البيانات
                        VelroNo.Shared.Database.VelroNoDbContext.ForceCheckpoint();
                        VelroNo.Shared.Database.BackupService.BackupNow();
                    }
                    catch (Exception bex)
                    {
                        // ما يغلق البرنامج بخطأ عابر بالنسخة - بس يخبر المستخدم
                        MessageBox.Show(
                            "تعذّر حفظ النسخة الاحتياطية:\n" + bex.Message,
                            "VelroNo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

                // الخطوة 2: تفريغ WAL لخفض حجم الملف في حال الخروج بدون نسخة
                VelroNo.Shared.Database.VelroNoDbContext.ForceCheckpoint();
                // Closes pooled connections so the database file handles are released before the
                // process ends.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            }
            catch { /* لا ننقل أي خطأ للمستخدم عند الإغلاق */ }
            // This sits outside the try so base cleanup always runs, even if a step above throws.
            base.OnExit(e);
        }
    }
}
