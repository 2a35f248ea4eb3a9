/*
 * Dialog that asks for a username and password and logs in through the API client. It closes with
 * DialogResult true only on success, and with false on cancel.
 */
using System.Windows;
using QuateNo.Core.Cloud;

namespace QuateNo.App.Views;

public partial class LoginWindow : Window
{
    private readonly QualabexApiClient _api;

    public LoginWindow(QualabexApiClient api)
    {
        InitializeComponent();
        _api = api;
    }

    public bool LoginSucceeded { get; private set; }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        var u = UsernameBox.Text.Trim();
        var p = PasswordBox.Password;
        // The username is trimmed before the empty check, but the password is used as typed.
        if (string.IsNullOrEmpty(u) || string.IsNullOrEmpty(p))
        {
            MessageBox.Show("请输入用户名和密码");
            return;
        }
        try
        {
            // A false result and an exception both keep the dialog open so the user can try again.
            LoginSucceeded = await _api.LoginAsync(u, p);
            if (LoginSucceeded)
            {
                DialogResult = true;
                Close();
            }
            else
                MessageBox.Show("登录失败，请检查账号或服务器地址");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"登录异常: {ex.Message}");
        }
    }
}
