using System;
using System.Windows;
using System.Windows.Controls;
using VelroNo.Shared.Database;
using VelroNo.Shared.Models;
using VelroNo.Shared.Localization;
using VelroNo.Helpers;

namespace VelroNo.Pages
{
    /// <summary>
    /// إدارة المستخدمين (للمدير فقط؛ MainWindow يمنع غيره من فتحها).
    /// </summary>
    public partial class UsersPage : Page
    {
        private readonly UserService     _users = new();
        private readonly DatabaseService _db    = new();

        public UsersPage()
        {
            InitializeComponent();
            IsVisibleChanged += (_, __) => { if (IsVisible) LoadUsers(); };
            Loaded   += (_, __) => ApplyLanguage();
            LocalizationManager.LanguageChanged += ApplyLanguage;
            Unloaded += (_, __) => LocalizationManager.LanguageChanged -= ApplyLanguage;
        }

        private void ApplyLanguage()
        {
            FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            PageLocalizationHelper.Apply(this);
        }

        private void LoadUsers() => UsersGrid.ItemsSource = _users.GetAll();

        // The service answers in Arabic; the table gives its English side when English is chosen.
        private static void ShowResult((bool success, string message) r, string doneKey)
        {
            MessageBox.Show(r.success ? LocalizationManager.Get(doneKey) : LocalizationManager.Localize(r.message), "VelroNo",
                MessageBoxButton.OK, r.success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private AppUser? SelectedUser()
        {
            if (UsersGrid.SelectedItem is AppUser u) return u;
            MessageBox.Show(LocalizationManager.Get("UsrSelectUser"), "VelroNo",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        // -- إضافة مستخدم --
        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            string role = RoleBox.SelectedIndex == 0 ? UserRoles.Admin : UserRoles.Staff;
            var r = _users.AddUser(FullNameBox.Text, UsernameBox.Text, PasswordBox.Password, role);
            if (r.success)
            {
                _db.LogAction(ActionTypes.Add, $"اضافة المستخدم {UsernameBox.Text.Trim()} ({role})");
                FullNameBox.Clear();
                UsernameBox.Clear();
                PasswordBox.Clear();
                LoadUsers();
            }
            ShowResult(r, "UsrAdded");
        }

        // -- تغيير كلمة المرور --
        private void BtnPassword_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedUser() is not { } u) return;
            var r = _users.ChangePassword(u.Id, NewPasswordBox.Password);
            if (r.success)
            {
                _db.LogAction(ActionTypes.Edit, $"تغيير كلمة مرور المستخدم {u.Username}");
                NewPasswordBox.Clear();
            }
            ShowResult(r, "UsrPasswordChanged");
        }

        // -- تفعيل / تعطيل --
        private void BtnToggle_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedUser() is not { } u) return;
            _users.SetActive(u.Id, !u.IsActive);
            _db.LogAction(ActionTypes.Edit, (u.IsActive ? "تعطيل" : "تفعيل") + $" المستخدم {u.Username}");
            LoadUsers();
            ShowResult((true, string.Empty), u.IsActive ? "UsrDeactivated" : "UsrActivated");
        }

        // -- حذف مستخدم --
        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedUser() is not { } u) return;
            if (MessageBox.Show(LocalizationManager.Get("UsrConfirmDelete") + "\n" + u.Username, "VelroNo",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            var r = _users.DeleteUser(u.Id);
            if (r.success)
            {
                _db.LogAction(ActionTypes.Delete, $"حذف المستخدم {u.Username}");
                LoadUsers();
            }
            ShowResult(r, "UsrDeleted");
        }
    }
}
