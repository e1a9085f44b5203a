/*
 * Checks the cloud client against the shared stub server. A successful login is stored in the
 * database, so a second CloudService over the same db and store sees the session, and a logout
 * through either instance ends it for both. Pushing needs a session: queued rows go out with their
 * collected time as srcAt, and afterwards the sync_queue table is empty. A refused push keeps the
 * rows and counts tries, and a licence refresh fails both without a login and when the server
 * refuses.
 */
using PgyBd.Core.Cloud;
using PgyBd.Core.Data;
using PgyBd.Core.Domain;
using Xunit;

namespace PgyBd.Tests;

public class CloudTests
{
    [Fact]
    public async Task Login_PersistsSessionForTheNextStart()
    {
        var (db, store, cloud) = TempDb.WithCloud();
        // An empty password must fail and, per the next assert, leave no session behind.
        Assert.False((await cloud.LoginAsync("bd01", "")).Ok);
        Assert.False(cloud.HasSession);
        Assert.Equal((true, ""), await cloud.LoginAsync("bd01", "pw"));
        // A fresh instance over the same database stands in for the next program start.
        var again = new CloudService(db, store);
        Assert.True(again.HasSession);
        Assert.Equal("bd01", again.Account);
        // Logging out through the second instance clears the first one's HasSession too, so
        // session state has to come from the shared store.
        again.Logout();
        Assert.False(cloud.HasSession);
    }

    [Fact]
    public async Task Push_SendsCollectedTimeAsSrcAtAndEmptiesQueue()
    {
        var (db, store, cloud) = TempDb.WithCloud();
        // A 24-character hex id, the same length as the ids used in the parser and web tests.
        var id = Guid.NewGuid().ToString("N").Substring(0, 24);
        var at = new DateTime(2025, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        // The stored tier text is not a valid tier; the push below is expected to send the bucket
        // that matches the 300,000 average instead.
        store.Upsert(new PgyTalent { HostId = id, Nickname = "丙", SaleAmountAvg = 300_000, SaleAmountTier = "乱写", CollectedAt = at });
        store.SaveContact(id, "13900000000", "wx_c", "");
        cloud.EnqueueWithContact(id);
        Assert.Equal(0, await cloud.PushOnceAsync());   // 没登录不推
        await cloud.LoginAsync("bd01", "pw");
        Assert.Equal(1, await cloud.PushOnceAsync());
        var got = Stubs.Server.Synced[id];
        // srcAt is CollectedAt in round-trip UTC form, down to the ten-million-ticks fraction and
        // the trailing Z.
        Assert.Equal(("2025-05-06T07:08:09.0000000Z", "25万-50万", "13900000000", "丙"),
            (got["srcAt"]!.GetValue<string>(), got["saleAmountTier"]!.GetValue<string>(), got["phone"]!.GetValue<string>(), got["nickname"]!.GetValue<string>()));
        using var c = db.OpenConnection();
        // A successful push removes the delivered row from sync_queue.
        Assert.Equal(0, TalentStore.Scalar(c, null, "SELECT COUNT(*) FROM sync_queue"));
    }

    [Fact]
    public async Task RefusedPush_KeepsRowsAndCountsTries()
    {
        var (db, store, cloud) = TempDb.WithCloud();
        cloud.EnqueueTalents(new[] { new PgyTalent { HostId = "x1", CollectedAt = DateTime.UtcNow }, new PgyTalent { HostId = "x2", CollectedAt = DateTime.UtcNow } });
        using var c = db.OpenConnection();
        // A token the stub never issued lets the client believe it has a session while the server
        // refuses every push.
        TalentStore.Exec(c, null, "INSERT INTO settings (key, value) VALUES ('cloud_token', 'not-issued')");
        Assert.Equal(0, await cloud.PushOnceAsync());
        Assert.Equal(0, await cloud.PushOnceAsync());
        // Each of the two refused pushes increments tries on both rows and records the same expiry
        // message in last_err.
        Assert.Equal(2, TalentStore.Scalar(c, null, "SELECT COUNT(*) FROM sync_queue WHERE tries = 2 AND last_err = '登录已失效'"));
        Assert.False(Stubs.Server.Synced.ContainsKey("x1"));
    }

    [Fact]
    public async Task License_RefusedByServerIsNotOk()
    {
        var (_, _, cloud) = TempDb.WithCloud();
        // Before login, the refresh fails without a server answer to show.
        Assert.False((await cloud.RefreshLicenseAsync()).Ok);
        await cloud.LoginAsync("bd01", "pw");
        var lic = await cloud.RefreshLicenseAsync();
        // After login the stub refuses this account, so DaysLeft stays 0 and Message carries the
        // server's refusal.
        Assert.Equal((false, 0, "授权服务拒绝：该账号未开通授权"), (lic.Ok, lic.DaysLeft, lic.Message));
    }
}
