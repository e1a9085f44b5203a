using System.Drawing;
using PgyBd.Core.Cloud;

namespace PgyBd.App;

/// <summary>登录云端：账号 + 密码；登录成功返回 DialogResult.OK。</summary>
public sealed class LoginForm : Form
{
    private readonly CloudService _cloud;
    private readonly TextBox _account = new() { Width = 240 };
    private readonly TextBox _password = new() { Width = 240, UseSystemPasswordChar = true };
    private readonly Label _msg = new() { AutoSize = true, ForeColor = UiKit.Danger };
    private readonly UiButton _btn = new("登录", BtnKind.Primary);

    public LoginForm(CloudService cloud)
    {
        _cloud = cloud;
        Ui.Dialog(this, "登录 - " + Ui.TitleWithVersion(), FormStartPosition.CenterScreen, new Size(360, 230),
            new Label { Text = "账号", AutoSize = true }, _account, new Label { Text = "密码", AutoSize = true }, _password, _btn, _msg);
        AcceptButton = _btn;
        _account.Text = cloud.Account ?? "";
        _btn.Click += async (_, _) => await LoginAsync();
    }

    private async Task LoginAsync()
    {
        // 空账号 / 密码不发请求
        if (_account.Text.Trim().Length == 0 || _password.Text.Length == 0) { _msg.Text = "请输入账号和密码"; return; }
        _btn.Enabled = false;
        _msg.Text = "登录中…";
        var (ok, message) = await _cloud.LoginAsync(_account.Text.Trim(), _password.Text);
        _btn.Enabled = true;
        if (!ok) { _msg.Text = message; return; }
        DialogResult = DialogResult.OK;
    }
}
