using System.Globalization;
using Microsoft.Data.Sqlite;
using PgyBd.Core.Domain;

namespace PgyBd.Core.Data;

/// <summary>
/// 达人库读写。唯一键 host_id；更新时新行没有的字段保留库里的旧值。
/// 联系方式另存 talent_contacts，按 host_id 关联。
/// </summary>
public sealed class TalentStore
{
    private readonly AppDatabase _db;

    public TalentStore(AppDatabase db) => _db = db;

    // 列名 → 取值；Upsert 与读取共用这一张表
    private static readonly (string Col, Func<PgyTalent, object?> Get)[] Cols =
    {
        ("nickname", t => t.Nickname), ("red_id", t => t.RedId), ("avatar", t => t.Avatar),
        ("gender", t => t.Gender), ("fans", t => t.Fans), ("city", t => t.City), ("province", t => t.Province),
        ("sale_amount_avg", t => t.SaleAmountAvg), ("sale_amount_tier", t => t.SaleAmountTier),
        ("customer_unit_price", t => t.CustomerUnitPrice), ("recent_live_count", t => t.RecentLiveCount),
        ("note_read_median", t => t.NoteReadMedian), ("ranking", t => t.Ranking), ("ranking_times", t => t.RankingTimes),
        ("categories", t => t.Categories), ("persona", t => t.Persona), ("invitation_id", t => t.InvitationId),
        ("uninvitable_reason", t => t.UninvitableReason), ("source", t => t.Source),
        ("collected_at", t => Iso(t.CollectedAt)), ("contact_at", t => Iso(t.ContactAt)), ("contact_note", t => t.ContactNote),
        ("extra_json", t => t.ExtraJson), ("live_viewer_num", t => t.LiveViewerNum), ("avg_live_viewer", t => t.AvgLiveViewer),
        ("max_online", t => t.MaxOnline), ("active_fans_rate", t => t.ActiveFansRate),
        ("note_engage_median", t => t.NoteEngageMedian), ("grade", t => t.Grade), ("content_tags", t => t.ContentTags),
        ("brand_gmv_tier", t => t.BrandGmvTier), ("max_live_income_tier", t => t.MaxLiveIncomeTier),
        ("live_plan_title", t => t.LivePlanTitle), ("live_plan_at", t => Iso(t.LivePlanAt)),
        ("live_plan_reserve", t => t.LivePlanReserve),
    };

    private static readonly string UpsertSql =
        $"INSERT INTO talents (host_id, {string.Join(", ", Cols.Select(c => c.Col))}, created_at, updated_at) " +
        $"VALUES (@host_id, {string.Join(", ", Cols.Select(c => "@" + c.Col))}, @now, @now) " +
        "ON CONFLICT(host_id) DO UPDATE SET " +
        string.Join(", ", Cols.Select(c => c.Col == "nickname"
            ? "nickname = COALESCE(NULLIF(excluded.nickname, ''), talents.nickname)"
            : $"{c.Col} = COALESCE(excluded.{c.Col}, talents.{c.Col})")) +
        ", updated_at = excluded.updated_at;";

    /// <summary>单条入库：返回 true = 新增，false = 更新。</summary>
    public bool Upsert(PgyTalent t)
    {
        using var c = _db.OpenConnection();
        return UpsertOne(c, null, t);
    }

    /// <summary>一个事务里批量入库，返回（新增数, 更新数）。</summary>
    public (int Inserted, int Updated) UpsertMany(IEnumerable<PgyTalent> list)
    {
        int ins = 0, upd = 0;
        using var c = _db.OpenConnection();
        using var tx = c.BeginTransaction();
        foreach (var t in list)
        {
            if (UpsertOne(c, tx, t)) ins++; else upd++;
        }
        tx.Commit();
        return (ins, upd);
    }

    private static bool UpsertOne(SqliteConnection c, SqliteTransaction? tx, PgyTalent t)
    {
        var exists = Scalar(c, tx, "SELECT COUNT(*) FROM talents WHERE host_id = @host_id", ("@host_id", t.HostId)) > 0;
        var args = Cols.Select(x => ("@" + x.Col, x.Get(t)))
            .Concat(new (string, object?)[] { ("@host_id", t.HostId), ("@now", Iso(DateTime.UtcNow)) });
        Exec(c, tx, UpsertSql, args.ToArray());
        return !exists;
    }

    /// <summary>
    /// 记一次挖联系方式：contact_at / contact_note 总是写；手机或微信至少有一个才写 talent_contacts
    /// （只有时间没有联系方式 = 试过但没拿到）。
    /// </summary>
    public void SaveContact(string hostId, string? phone, string? wechat, string? note)
    {
        phone = string.IsNullOrWhiteSpace(phone) ? null : phone!.Trim();
        wechat = string.IsNullOrWhiteSpace(wechat) ? null : wechat!.Trim();
        var now = Iso(DateTime.UtcNow);
        using var c = _db.OpenConnection();
        using var tx = c.BeginTransaction();
        Exec(c, tx, "UPDATE talents SET contact_at = @now, contact_note = @note, updated_at = @now WHERE host_id = @h",
            ("@now", now), ("@note", note), ("@h", hostId));
        if (phone != null || wechat != null)
            Exec(c, tx, """
                INSERT INTO talent_contacts (host_id, phone, wechat, revealed_at) VALUES (@h, @p, @w, @now)
                ON CONFLICT(host_id) DO UPDATE SET phone = COALESCE(excluded.phone, phone),
                  wechat = COALESCE(excluded.wechat, wechat), revealed_at = excluded.revealed_at;
                """, ("@h", hostId), ("@p", phone), ("@w", wechat), ("@now", now));
        tx.Commit();
    }

    /// <summary>按昵称 / 小红书号模糊查，可选场均销售额下限；新采集的在前。</summary>
    public List<PgyTalent> Query(string? search, long? minSale, int limit, int offset)
    {
        using var c = _db.OpenConnection();
        var q = (search ?? "").Trim();
        using var cmd = Cmd(c, null, """
            SELECT * FROM talents
            WHERE (@q = '' OR nickname LIKE @like OR red_id LIKE @like)
              AND (@min IS NULL OR sale_amount_avg >= @min)
            ORDER BY collected_at DESC, id DESC LIMIT @limit OFFSET @offset;
            """, ("@q", q), ("@like", "%" + q + "%"), ("@min", minSale), ("@limit", limit), ("@offset", offset));
        var list = new List<PgyTalent>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Read(r));
        return list;
    }

    /// <summary>按 host_id 取一位达人（上云推送用）。</summary>
    internal PgyTalent? Get(string hostId)
    {
        using var c = _db.OpenConnection();
        using var cmd = Cmd(c, null, "SELECT * FROM talents WHERE host_id = @h", ("@h", hostId));
        using var r = cmd.ExecuteReader();
        return r.Read() ? Read(r) : null;
    }

    public PgyTalentContact? GetContact(string hostId)
    {
        using var c = _db.OpenConnection();
        using var cmd = Cmd(c, null, "SELECT phone, wechat, revealed_at FROM talent_contacts WHERE host_id = @h", ("@h", hostId));
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new PgyTalentContact
        {
            HostId = hostId,
            Phone = r.IsDBNull(0) ? null : r.GetString(0),
            Wechat = r.IsDBNull(1) ? null : r.GetString(1),
            RevealedAt = ParseIso(r.GetString(2)) ?? default,
        };
    }

    public int Count()
    {
        using var c = _db.OpenConnection();
        return Scalar(c, null, "SELECT COUNT(*) FROM talents");
    }

    public int CountWithContact()
    {
        using var c = _db.OpenConnection();
        return Scalar(c, null, "SELECT COUNT(*) FROM talent_contacts WHERE host_id IN (SELECT host_id FROM talents)");
    }

    private static PgyTalent Read(SqliteDataReader r)
    {
        object? V(string col) { var i = r.GetOrdinal(col); return r.IsDBNull(i) ? null : r.GetValue(i); }
        string? S(string col) => V(col) as string;
        int? I(string col) => V(col) is { } v ? Convert.ToInt32(v) : null;
        long? L(string col) => V(col) is { } v ? Convert.ToInt64(v) : null;
        return new PgyTalent
        {
            Id = L("id") ?? 0, HostId = S("host_id") ?? "", Nickname = S("nickname") ?? "",
            RedId = S("red_id"), Avatar = S("avatar"), Gender = S("gender"), Fans = I("fans"),
            City = S("city"), Province = S("province"), SaleAmountAvg = L("sale_amount_avg"),
            SaleAmountTier = S("sale_amount_tier"), CustomerUnitPrice = S("customer_unit_price"),
            RecentLiveCount = I("recent_live_count"), NoteReadMedian = I("note_read_median"),
            Ranking = I("ranking"), RankingTimes = I("ranking_times"), Categories = S("categories"),
            Persona = S("persona"), InvitationId = L("invitation_id"), UninvitableReason = S("uninvitable_reason"),
            Source = S("source"), CollectedAt = ParseIso(S("collected_at")) ?? default,
            ContactAt = ParseIso(S("contact_at")), ContactNote = S("contact_note"), ExtraJson = S("extra_json"),
            LiveViewerNum = I("live_viewer_num"), AvgLiveViewer = I("avg_live_viewer"), MaxOnline = I("max_online"),
            ActiveFansRate = V("active_fans_rate") is { } f ? Convert.ToDouble(f) : null,
            NoteEngageMedian = I("note_engage_median"), Grade = I("grade"), ContentTags = S("content_tags"),
            BrandGmvTier = S("brand_gmv_tier"), MaxLiveIncomeTier = S("max_live_income_tier"),
            LivePlanTitle = S("live_plan_title"), LivePlanAt = ParseIso(S("live_plan_at")),
            LivePlanReserve = S("live_plan_reserve"),
            CreatedAt = ParseIso(S("created_at")) ?? default, UpdatedAt = ParseIso(S("updated_at")) ?? default,
        };
    }

    // 时间一律按 UTC 的往返格式存
    internal static string? Iso(DateTime? d) => d?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    internal static DateTime? ParseIso(string? s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d.ToUniversalTime() : null;

    internal static int Scalar(SqliteConnection c, SqliteTransaction? tx, string sql, params (string, object?)[] args)
    {
        using var cmd = Cmd(c, tx, sql, args);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    internal static void Exec(SqliteConnection c, SqliteTransaction? tx, string sql, params (string, object?)[] args)
    {
        using var cmd = Cmd(c, tx, sql, args);
        cmd.ExecuteNonQuery();
    }

    // 参数化命令：null 一律转 DBNull
    internal static SqliteCommand Cmd(SqliteConnection c, SqliteTransaction? tx, string sql, params (string, object?)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd;
    }
}
