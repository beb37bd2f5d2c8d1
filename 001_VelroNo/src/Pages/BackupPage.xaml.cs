using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using VelroNo.Shared.Database;
using VelroNo.Shared.Models;
using VelroNo.Shared.Localization;
using VelroNo.Helpers;

namespace VelroNo.Pages
{
    public partial class BackupPage : Page
    {
        private readonly DatabaseService _db = new();

        public BackupPage()
        {
            InitializeComponent();
            // The list is read again each time the page is shown, so copies made meanwhile appear.
            Loaded   += (_, __) => { LoadBackups(); ApplyLanguage(); };
            LocalizationManager.LanguageChanged += ApplyLanguage;
            Unloaded += (_, __) => LocalizationManager.LanguageChanged -= ApplyLanguage;
        }

        // -- ترجمة الصفحة حسب اللغة الحالية --
        private void ApplyLanguage()
        {
            FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            PageLocalizationHelper.Apply(this);
        }

        private void LoadBackups() => BackupsGrid.ItemsSource = BackupService.GetBackups();

        private void BtnBackupNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = BackupService.BackupNow();
                _db.LogAction(ActionTypes.Backup, $"نسخة احتياطية {Path.GetFileName(path)}");
                LoadBackups();
                MessageBox.Show(LocalizationManager.Get("BakDone"), "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(LocalizationManager.Get("Error") + ": " + ex.Message, "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // -- استعادة: تستبدل قاعدة البيانات بالنسخة المختارة ثم يعاد تشغيل البرنامج --
        private void BtnRestore_Click(object sender, RoutedEventArgs e)
        {
            if (BackupsGrid.SelectedItem is not FileInfo file)
            {
                MessageBox.Show(LocalizationManager.Get("BakSelect"), "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MessageBox.Show(LocalizationManager.Get("BakConfirmRestore") + file.Name, "VelroNo",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                BackupService.Restore(file.FullName);
                // Written into the restored database, so the log there tells which copy it came from.
                _db.LogAction(ActionTypes.Backup, $"استعادة النسخة {file.Name}");
                // The backup-before-exit question is not asked during this restart.
                App.IsRestartingForRestore = true;
                Process.Start(Environment.ProcessPath!);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show(LocalizationManager.Get("Error") + ": " + ex.Message, "VelroNo",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            Directory.CreateDirectory(BackupService.BackupDir);
            Process.Start(new ProcessStartInfo(BackupService.BackupDir) { UseShellExecute = true });
        }
    }
}
