using System.Drawing;
using PgyBd.Core.Cloud;

namespace PgyBd.App;

/// <summary>用户中心：当前账号与授权状态，可重新登录。</summary>
public sealed class AccountPanel : Form
{
    private readonly Label _license = new() { AutoSize = true, Text = "授权：查询中…", ForeColor = UiKit.InkSub };

    /// <summary>用户点了「重新登录」。</summary>
    public event Action? NeedRelogin;

    public AccountPanel(CloudService cloud)
    {
        var relogin = new UiButton("重新登录", BtnKind.Secondary);
        relogin.Click += (_, _) => { Close(); NeedRelogin?.Invoke(); };
        var panel = Ui.Dialog(this, "用户中心", FormStartPosition.CenterParent, new Size(340, 170),
            new Label { AutoSize = true, Text = "账号：" + (cloud.Account ?? "未登录") }, _license, relogin);
        foreach (Control c in panel.Controls) c.Margin = new Padding(0, 0, 0, Ui.Px(14));
        Load += async (_, _) =>
        {
            var lic = await cloud.RefreshLicenseAsync();
            _license.Text = lic.Ok ? $"授权：剩 {lic.DaysLeft} 天" : "授权：未授权（" + lic.Message + "）";
            _license.ForeColor = lic.Ok ? UiKit.Ok : UiKit.Danger;
        };
    }
}
