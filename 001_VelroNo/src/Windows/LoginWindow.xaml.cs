using System.Windows;
using VelroNo.Helpers;
using VelroNo.Shared.Database;
using VelroNo.Shared.Localization;

namespace VelroNo.Windows;

public partial class LoginWindow : Window
{
    private readonly UserService _users = new();

    /// <summary>
    /// False when the window is closed without a successful login; App then shuts down.
    /// </summary>
    public bool LoggedIn { get; private set; }

    public LoginWindow()
    {
        InitializeComponent();
        ApplyLanguage();
        Loaded += (s, e) => UsernameBox.Focus();
    }

    private void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text.Trim();
        var password = PasswordBox.Password;

        // A failed try keeps the window open for another one.
        if (username.Length == 0 || password.Length == 0)
        {
            MessageBox.Show(LocalizationManager.Get("LoginEmpty"), "VelroNo",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!_users.Login(username, password))
        {
            MessageBox.Show(LocalizationManager.Get("LoginWrong"), "VelroNo",
                MessageBoxButton.OK, MessageBoxImage.Error);
            PasswordBox.Clear();
            PasswordBox.Focus();
            return;
        }

        LoggedIn = true;
        Close();
    }

    private void ApplyLanguage()
    {
        FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        PageLocalizationHelper.Apply(this);
    }
}
