/*
 * Covers the SQLite-backed stores, each test on a fresh temp database. TalentStore upserts by
 * HostId and keeps stored values that the new row leaves blank. Its Query does a substring match
 * on the nickname or red id, takes an optional minimum sale, and pages with a limit and an offset.
 * SaveContact always stamps the note and ContactAt but keeps only the phone or wechat values it is
 * given. OpLogStore lists the newest entries first. AppDatabase.EnsureColumn can be called again
 * without effect, even with a different case, and rejects a column type that carries extra SQL.
 */
using Microsoft.Data.Sqlite;
using PgyBd.Core.Data;
using PgyBd.Core.Domain;
using Xunit;

namespace PgyBd.Tests;

public class StoreTests
{
    /// <summary>
    /// Builds a talent with only the fields a test varies; CollectedAt is the current time.
    /// </summary>
    private static PgyTalent T(string id, string nick = "", long? sale = null, string? red = null) =>
        new() { HostId = id, Nickname = nick, SaleAmountAvg = sale, RedId = red, CollectedAt = DateTime.UtcNow };

    [Fact]
    public void Upsert_KeysOnHostIdAndKeepsStoredValuesTheNewRowLacks()
    {
        var store = new TalentStore(TempDb.Create());
        // Upsert returns true for an insert and false for an update.
        Assert.True(store.Upsert(new PgyTalent { HostId = "h1", Nickname = "甲", City = "杭州", Fans = 10, CollectedAt = DateTime.UtcNow }));
        // This write has a blank nickname and no city, yet the assert further down shows both
        // kept, while Fans is overwritten with 20.
        Assert.False(store.Upsert(new PgyTalent { HostId = "h1", Nickname = "", Fans = 20, CollectedAt = DateTime.UtcNow }));
        // h1 already exists and counts as updated; h2 and h3 are inserted, giving (2, 1) and 3
        // rows.
        var (ins, upd) = store.UpsertMany(new[] { T("h1", "甲"), T("h2", "甲"), T("h3") });
        Assert.Equal((2, 1, 3), (ins, upd, store.Count()));
        var t = store.Query("", null, 10, 0).Single(x => x.HostId == "h1");
        Assert.Equal(("甲", "杭州", 20), (t.Nickname, t.City, t.Fans!.Value));
        // CollectedAt comes back with UTC kind, not Unspecified.
        Assert.Equal(DateTimeKind.Utc, t.CollectedAt.Kind);
    }

    [Fact]
    public void Query_FiltersTextAndMinimumSale()
    {
        var store = new TalentStore(TempDb.Create());
        store.UpsertMany(new[] { T("a", "小白兔", 50_000), T("b", "大灰狼", 200_000, "red_rabbit"), T("c", "狐狸", null) });
        // The first query matches a by nickname; "rabbit" matches only b, through its RedId.
        Assert.Equal(new[] { "a", "b" }, store.Query("兔", null, 10, 0).Select(x => x.HostId).Concat(store.Query("rabbit", null, 10, 0).Select(x => x.HostId)));
        // Whitespace-only text means no text filter; the 100,000 minimum drops a (50,000) and c
        // (no sale value).
        Assert.Equal(new[] { "b" }, store.Query(" ", 100_000, 10, 0).Select(x => x.HostId));
        Assert.Equal(3, store.Query(null, null, 10, 0).Count);
        // With 3 rows, limit 1 at offset 2 returns exactly one.
        Assert.Single(store.Query("", null, 1, 2));
    }

    [Fact]
    public void SaveContact_AlwaysStampsButStoresOnlyGivenValues()
    {
        var store = new TalentStore(TempDb.Create());
        store.UpsertMany(new[] { T("a"), T("b") });
        // A blank phone and a null wechat leave no contact to store, so GetContact returns null,
        // yet the note and ContactAt are still set.
        store.SaveContact("a", " ", null, "未公开");
        var a = store.Query("", null, 10, 0).Single(x => x.HostId == "a");
        Assert.Equal("未公开", a.ContactNote);
        Assert.NotNull(a.ContactAt);
        Assert.Null(store.GetContact("a"));

        store.SaveContact("b", "13800000000", null, "只拿到手机号");
        // A null phone on the second save keeps the phone from the first save, so the two partial
        // saves combine.
        store.SaveContact("b", null, "wx_b", "");
        var c = store.GetContact("b")!;
        Assert.Equal(("13800000000", "wx_b"), (c.Phone, c.Wechat));
        // Only b has a stored phone or wechat.
        Assert.Equal(1, store.CountWithContact());
    }

    [Fact]
    public void OpLog_AddsNewestFirstAndClears()
    {
        var logs = new OpLogStore(TempDb.Create());
        logs.Add("导出", "一");
        // Level and target are optional arguments.
        logs.Add("采集", "二", OpLevel.Err, "h1");
        var r = logs.Recent(10);
        Assert.Equal(new[] { "二", "一" }, r.Select(x => x.Message));
        // CreatedAt is read back with UTC kind.
        Assert.Equal((OpLevel.Err, "h1", DateTimeKind.Utc), (r[0].Level, r[0].Target, r[0].CreatedAt.Kind));
        Assert.Single(logs.Recent(1));
        logs.Clear();
        Assert.Empty(logs.Recent(10));
    }

    [Fact]
    public void EnsureColumn_AddsOnceAndRejectsUnsafeType()
    {
        var db = TempDb.Create();
        using var c = db.OpenConnection();
        AppDatabase.EnsureColumn(c, "talents", "probe_col", "TEXT");
        // This must not throw: SQLite treats column names that differ only in case as the same, so
        // EnsureColumn has to see probe_col as already present.
        AppDatabase.EnsureColumn(c, "talents", "PROBE_COL", "TEXT");
        // A second EnsureCreated on an existing database must succeed; the count below expects
        // both the probe column and the schema's live_plan_reserve column.
        db.EnsureCreated();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('talents') WHERE name IN ('probe_col', 'live_plan_reserve')";
        Assert.Equal(2L, cmd.ExecuteScalar());
        // A type containing a statement separator is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => AppDatabase.EnsureColumn(c, "talents", "x", "TEXT; DROP TABLE talents"));
    }
}
