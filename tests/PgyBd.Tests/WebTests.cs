/*
 * Tests the web layer in two parts. Reveal-result parsing and the click guard are tested as pure
 * functions. Browser tests load stub pages in a BrowserPanel on the shared UI thread. The contact
 * API must return the open values and refuse closed or unknown ids. Revealing contact details on a
 * creator page must read the values, close its dialog and never register an invite click on the
 * stub. JSON replies that the panel sees must reach JsonReceived subscribers.
 */
using PgyBd.Core.Text;
using PgyBd.Web;
using Xunit;

namespace PgyBd.Tests;

public class WebTests
{
    /// <summary>
    /// Three creator ids that the stub answers differently, as the contact API assertions show.
    /// </summary>
    private const string Both = "5f0a1b2c3d4e5f6a7b8c9d01", TelOnly = "5f0a1b2c3d4e5f6a7b8c9d02", Closed = "5f0a1b2c3d4e5f6a7b8c9d03";

    [Fact]
    public void RevealParse_OnlyJsonTrueIsOkAndBadInputFails()
    {
        var r = PgyContactRevealer.Parse("""{"ok":true,"phone":"13800000000","wechat":"  ","note":"n"}""");
        // A whitespace-only wechat becomes null, and Trace is empty on success.
        Assert.Equal((true, "13800000000", null, "n", ""), (r.Ok, r.Phone, r.Wechat, r.Note, r.Trace));
        // Only a JSON boolean true counts; the string "true" is not ok.
        Assert.False(PgyContactRevealer.Parse("""{"ok":"true"}""").Ok);
        // 400 characters of non-JSON fail, Note carries the parse-failure prefix, and Trace is cut
        // to 300 characters.
        var bad = PgyContactRevealer.Parse(new string('x', 400));
        Assert.False(bad.Ok);
        Assert.StartsWith("揭示结果解析失败", bad.Note);
        Assert.Equal(300, bad.Trace.Length);
    }

    [Fact]
    public void SafeClickGuard_BlacklistWinsAndWhitelistIsExact()
    {
        // The text is matched after trimming, English labels are caught too, and null is not
        // dangerous.
        Assert.True(SafeClickGuard.IsDangerous(" 发起邀约 "));
        Assert.True(SafeClickGuard.IsDangerous("Submit order"));
        Assert.False(SafeClickGuard.IsDangerous(null));
        Assert.True(SafeClickGuard.IsExplicitlySafe("下一页"));
        // The whitelist needs the exact text: a label that merely contains safe words, or a longer
        // form of one, does not qualify.
        Assert.False(SafeClickGuard.IsExplicitlySafe("确认取消"));
        Assert.False(SafeClickGuard.IsExplicitlySafe("查看详情页"));
        // The target text is embedded as a single-quoted JS literal with its quote escaped.
        Assert.Contains("var target='it\\'s';", SafeClickGuard.SafeClickByTextJs("it's"));
    }

    /// <summary>
    /// Each browser test runs on UiThread with a new panel, started at the given stub path and
    /// disposed at the end.
    /// </summary>
    private static void OnPage(string path, Func<BrowserPanel, Task> body) => UiThread.Run(async () =>
    {
        _ = Stubs.Server;
        using var panel = new BrowserPanel();
        await panel.StartAsync(Stubs.PlatformUrl.TrimEnd('/') + path);
        await body(panel);
    });

    [Fact]
    public void ContactApi_ReturnsOpenValuesAndRefusesClosedCreator()
    {
        OnPage("/", async panel =>
        {
            Assert.Equal(new ArkContact(true, "13812340001", "linxm_live", ""), await ArkContactApi.FetchAsync(panel, Both));
            Assert.Equal(new ArkContact(true, "13912340002", null, "只拿到手机号"), await ArkContactApi.FetchAsync(panel, TelOnly));
            Assert.Equal(new ArkContact(true, null, null, "该达人未开放联系方式"), await ArkContactApi.FetchAsync(panel, Closed));
            // An id the stub does not know comes back not Ok.
            Assert.False((await ArkContactApi.FetchAsync(panel, "000000000000000000000000")).Ok);
        });
    }

    [Fact]
    public void Reveal_ReadsPlainValuesWithoutEverInviting()
    {
        OnPage("/kol/" + Both, async panel =>
        {
            // StartAsync must finish on the requested creator page.
            Assert.EndsWith("/kol/" + Both, panel.CurrentUrl);
            var r = await panel.RevealContactAsync();
            Assert.True(r.Ok, r.Note + " | " + r.Trace);
            Assert.Equal(("13812340001", "linxm_live"), (r.Phone, r.Wechat));
            // The trace has to record that the dialog was closed.
            Assert.Contains("已关闭弹窗", r.Trace);
            // The dialog element must be gone from the page; "?? null" covers ExecuteAsync
            // returning null.
            Assert.Equal("null", await panel.ExecuteAsync("JSON.stringify(document.getElementById('dlg'))") ?? "null");
            // The stub counts invite clicks, and revealing must leave that count at zero.
            Assert.Equal(0, Stubs.Server.InviteClicks);
        });
    }

    [Fact]
    public void ListPage_JsonRepliesReachTheOwner()
    {
        OnPage("/rank", async panel =>
        {
            var got = new TaskCompletionSource<(string, string)>();
            // Only the page=2 reply completes the source; TrySetResult ignores any later
            // duplicates.
            panel.JsonReceived += (u, b) => { if (u.EndsWith("page=2")) got.TrySetResult((u, b)); };
            // The injected script returns CLICKED when it found and clicked the button.
            Assert.Equal("CLICKED", await panel.ExecuteAsync(SafeClickGuard.SafeClickByTextJs("下一页")));
            // Waits at most 15 s, so a reply that never arrives fails the test instead of hanging
            // it.
            Assert.Same(got.Task, await Task.WhenAny(got.Task, Task.Delay(15000)));
            var (url, body) = got.Task.Result;
            Assert.StartsWith(Stubs.PlatformUrl.TrimEnd('/') + "/api/rank", url);
            var page = PgyListParser.ParseRankList(body, "match_auto", DateTime.UtcNow);
            // The second page of the stub's rank list reports a total of 9 with 4 items.
            Assert.Equal((9, 4, "5f0a1b2c3d4e5f6a7b8c9d06"), (page.Total, page.Items.Count, page.Items[1].HostId));
        });
    }
}
