using Microsoft.Data.Sqlite;
using PgyBd.App;
using PgyBd.Core.Cloud;
using PgyBd.Core.Data;
using PgyBd.Core.Domain;
using PgyBd.Web;
using Xunit;

namespace PgyBd.Tests;

public class AppTests
{
    private static IEnumerable<T> All<T>(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c)));

    private static async Task Until(Func<bool> ok, int ms = 20000)
    {
        for (var t = 0; !ok() && t < ms; t += 50) await Task.Delay(50);
        Assert.True(ok());
    }

    [Fact]
    public void LegacyImport_BatchesRowsSavesContactsAndSkipsBlankIds()
    {
        var legacy = Path.Combine(TempDb.NewDir(), "daren.db");
        using (var c = new SqliteConnection("Data Source=" + legacy))
        {
            c.Open();
            TalentStore.Exec(c, null, """
                CREATE TABLE talents (id INTEGER PRIMARY KEY, daren_id TEXT, name TEXT, followers INTEGER, city TEXT, sales_volume TEXT,
                  collect_source TEXT, wechat_id TEXT, phone TEXT, collected_at TEXT, created_at TEXT, note TEXT, volume TEXT, tags TEXT, platform TEXT)
                """);
            using var tx = c.BeginTransaction();
            for (var i = 0; i < 230; i++)
                TalentStore.Exec(c, tx, "INSERT INTO talents (daren_id, name, sales_volume, wechat_id, collected_at) VALUES (@id, @n, @s, @w, '2024-01-02T03:04:05Z')",
                    ("@id", i == 7 ? "  " : $"l{i:D23}"), ("@n", "旧" + i), ("@s", i == 0 ? "30～40万" : "10万以下"), ("@w", i % 100 == 1 ? "wx" + i : null));
            tx.Commit();
        }
        var db = TempDb.Create();
        var store = new TalentStore(db);
        var reports = new List<string>();
        var stat = LegacyImporter.Import(legacy, store, new CloudService(db, store), (r, t, s) => reports.Add($"{r}/{t} {s}"));
        Assert.Equal(new LegacyImporter.Stat(230, 229, 1, 3, 0), stat);
        Assert.Equal(new[] { "204/229 已导入 203", "230/229 完成" }, reports);
        Assert.Equal((229, 3), (store.Count(), store.CountWithContact()));
        Assert.Equal("wx101", store.GetContact($"l{101:D23}")!.Wechat);
        var first = store.Query("旧0", null, 1, 0).Single();
        Assert.Contains("\"tierLowerBound\":300000", first.ExtraJson);
        Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), first.CollectedAt);
        using var conn = db.OpenConnection();
        Assert.Equal(229, TalentStore.Scalar(conn, null, "SELECT COUNT(*) FROM sync_queue"));
        Assert.Throws<FileNotFoundException>(() => LegacyImporter.Import(legacy + ".missing", store, null));
    }

    [Fact]
    public void CollectPage_StoresQueuesAndLogsCreatorsFromListReplies() => UiThread.Run(async () =>
    {
        var (db, store, cloud) = TempDb.WithCloud();
        var logs = new OpLogStore(db);
        using var page = new CollectPanel(store, logs, cloud);
        await page.EnsureBrowserAsync();
        await All<BrowserPanel>(page).Single().ExecuteAsync("location.href='/buyers'");
        await Until(() => store.Count() == 4);
        var t = store.Query("", null, 10, 0).Single(x => x.HostId == "5f0a1b2c3d4e5f6a7b8c9d01");
        Assert.Equal(("林小满", "match_auto", "浙江", "50万-100万"), (t.Nickname, t.Source, t.Province, t.SaleAmountTier));
        var log = logs.Recent(10).Single(l => l.Category == "采集");
        Assert.Equal((OpLevel.Ok, true), (log.Level, log.Message.StartsWith("采集 4 位达人（新增 4")));
        using var c = db.OpenConnection();
        Assert.Equal(4, TalentStore.Scalar(c, null, "SELECT COUNT(*) FROM sync_queue"));
    });

    [Fact]
    public void Login_RefusesEmptyFieldsThenSignsIn() => UiThread.Run(async () =>
    {
        var (db, store, cloud) = TempDb.WithCloud();
        using var form = new LoginForm(cloud);
        form.Show();
        var boxes = All<TextBox>(form).ToList();
        var login = All<UiButton>(form).Single();
        boxes[0].Text = "bd01";
        login.PerformClick();
        Assert.Contains(All<Label>(form), l => l.Text == "请输入账号和密码");
        boxes[1].Text = "pw";
        login.PerformClick();
        await Until(() => form.DialogResult == DialogResult.OK);
        Assert.Equal("bd01", new CloudService(db, store).Account);
    });

    [Fact]
    public void OfflineSelfTest_OpensOnTheLibraryWithCounts() => UiThread.Run(async () =>
    {
        var db = TempDb.Create();
        var store = new TalentStore(db);
        store.UpsertMany(new[] { new PgyTalent { HostId = "a", Nickname = "甲", SaleAmountAvg = 123456, CollectedAt = DateTime.UtcNow }, new PgyTalent { HostId = "b", CollectedAt = DateTime.UtcNow } });
        store.SaveContact("b", null, null, "未公开");
        using var form = new MainForm(db, store, new OpLogStore(db), new CloudService(db, store), offlineSelfTest: true);
        form.Show();
        var grid = All<DataGridView>(form).First(g => g.Visible && g.Parent!.Parent!.Visible);
        await Until(() => grid.Rows.Count == 2);
        var rows = grid.Rows.Cast<DataGridViewRow>().ToDictionary(r => (string)r.Cells["昵称"].Value, r => r);
        Assert.Equal(("12.3万", "—"), (rows["甲"].Cells["带货额"].Value, rows[""].Cells["手机号"].Value));
        Assert.Equal(("离线自检", 1), (All<UiTabBar>(form).Single().License, All<UiTabBar>(form).Single().SelectedIndex));
        Assert.Contains(form.Controls.OfType<StatusStrip>().Single().Items.Cast<ToolStripItem>(), i => i.Text == "达人 2");
    });

    [Fact]
    public void SignedInWindow_ShowsRefusedLicenceAndProbesOnTrigger() => UiThread.Run(async () =>
    {
        var (db, store, cloud) = TempDb.WithCloud();
        var logs = new OpLogStore(db);
        await cloud.LoginAsync("bd01", "pw");
        using var form = new MainForm(db, store, logs, cloud);
        form.Show();
        var bar = All<UiTabBar>(form).Single();
        await Until(() => bar.License == "未授权");
        Assert.Equal(("bd01", UiKit.Danger), (bar.Account, bar.LicenseColor));
        // 浏览器在授权之后才启动；探查要等它打开平台页
        await Until(() => All<BrowserPanel>(form).Single().CurrentUrl.StartsWith(Stubs.PlatformUrl), 60000);
        var dir = Ui.LocalPath("_probe_captures");
        Directory.CreateDirectory(dir);
        var before = Directory.GetFiles(dir, "probe_*.html").Length;
        File.WriteAllText(Path.Combine(dir, "probe.trigger"), "");
        await Until(() => Directory.GetFiles(dir, "probe_*.html").Length == before + 1);
        Assert.Contains(logs.Recent(10), l => l.Category == "探查");
        Assert.False(File.Exists(Path.Combine(dir, "probe.trigger")));
        form.Close();
    });

    [Fact]
    public void AccountCentre_ShowsLicenceStateAndAsksForRelogin() => UiThread.Run(async () =>
    {
        var (_, _, cloud) = TempDb.WithCloud();
        await cloud.LoginAsync("bd01", "pw");
        using var dlg = new AccountPanel(cloud);
        var asked = false;
        dlg.NeedRelogin += () => asked = true;
        dlg.Show();
        await Until(() => All<Label>(dlg).Any(l => l.Text.StartsWith("授权：未授权")));
        Assert.Contains(All<Label>(dlg), l => l.Text == "账号：bd01");
        All<UiButton>(dlg).Single().PerformClick();
        Assert.True(asked);
    });
}
