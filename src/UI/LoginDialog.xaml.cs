/*
 * A modal dialog for logging in or registering through the given ApiClient. On a reply with ok
 * true it stores the reply in Result and closes with DialogResult true. It does not call SetToken
 * or AuthService itself.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CadBlockCloud.Services;

namespace CadBlockCloud.UI;

public partial class LoginDialog : Window
{
    private readonly ApiClient _api;
    public Models.AuthResponse? Result { get; private set; }

    public LoginDialog(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        UsernameBox.Focus();
    }

    private async void LoginBtn_Click(object sender, RoutedEventArgs e)
    {
        await DoLogin();
    }

    private async void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Return) await DoLogin();
    }

    private async Task DoLogin()
    {
        // The username is trimmed but the password is sent exactly as typed.
        string user = UsernameBox.Text.Trim();
        string pass = PasswordBox.Password;
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
        {
            MsgText.Text = "请输入账号和密码";
            return;
        }
        MsgText.Text = "登录中...";
        // Non-2xx replies arrive as ApiException and timeouts as other exceptions. Both are caught
        // and shown in MsgText, leaving the dialog open for another try.
        try
        {
            var resp = await _api.LoginAsync(user, pass);
            if (resp.Ok)
            {
                Result = resp;
                DialogResult = true;
                Close();
            }
            else MsgText.Text = resp.Error ?? "登录失败";
        }
        catch (Exception ex)
        {
            MsgText.Text = "登录出错: " + ex.Message;
        }
    }

    private async void RegisterBtn_Click(object sender, RoutedEventArgs e)
    {
        string user = UsernameBox.Text.Trim();
        string pass = PasswordBox.Password;
        // Registration asks for a password of at least 6 characters, while login only requires a
        // non-empty one.
        if (string.IsNullOrEmpty(user) || pass.Length < 6)
        {
            MsgText.Text = "用户名必填,密码至少 6 位";
            return;
        }
        MsgText.Text = "注册中...";
        try
        {
            // The username doubles as the nickname. Phone and email are null, so they are left out
            // of the request.
            var resp = await _api.RegisterAsync(user, pass, user, null, null);
            if (resp.Ok)
            {
                Result = resp;
                DialogResult = true;
                Close();
            }
            else MsgText.Text = resp.Error ?? "注册失败";
        }
        catch (Exception ex)
        {
            MsgText.Text = "注册出错: " + ex.Message;
        }
    }
}
