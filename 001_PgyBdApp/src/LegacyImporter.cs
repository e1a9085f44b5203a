/*
 * Copies influencer rows from a read-only legacy SQLite file into a TalentStore, streaming them in
 * id order. Rows without contact details go into a 200-row batch that is upserted and queued to
 * the cloud together, with a progress report after each flush. Rows with WeChat or phone are
 * upserted one at a time and get their contact saved. Their ids are queued separately in groups of
 * 200. Each row's sales tier is reduced to a numeric lower bound and stored with other leftover
 * legacy columns as JSON.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using PgyBd.Core.Cloud;
using PgyBd.Core.Data;
using PgyBd.Core.Domain;

namespace PgyBd.App;

/// <summary>
/// 把旧「达人助手」的 SQLite 库（data/daren.db）导入到大 C 端库（talent.db）。
/// 流式读取、每 200 条一批入库，可显示进度；与线上导出共用同一套入库+上云队列。
/// 旧字段：daren_id、name、followers、city、sales_volume、collect_source、wechat_id、phone、collected_at、created_at
/// </summary>
public static class LegacyImporter
{
    private static readonly JsonSerializerOptions ExtraOpts = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(
            System.Text.Unicode.UnicodeRanges.All)
    };

    /// <summary>执行一次历史导入。report(已读取, 总记录, 文本) 用于进度回调。</summary>
    public static Stat Import(string legacyDbPath, TalentStore talents, CloudService? cloud,
                              Action<int, int, string>? report = null)
    {
        if (!File.Exists(legacyDbPath)) throw new FileNotFoundException("找不到历史库", legacyDbPath);

        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = legacyDbPath,
            Mode = SqliteOpenMode.ReadOnly
        };
        using var src = new SqliteConnection(csb.ToString());
        src.Open();

        int total;
        using (var cnt = src.CreateCommand())
        {
            // Only rows with a non-blank daren_id are counted, but every row increments read, so
            // read can exceed total when blank-id rows exist.
            cnt.CommandText = "SELECT COUNT(*) FROM talents WHERE daren_id IS NOT NULL AND TRIM(daren_id)<>''";
            total = Convert.ToInt32(cnt.ExecuteScalar() ?? 0);
        }

        int read = 0, imported = 0, skippedNoId = 0, withContact = 0, failed = 0;
        const int batch = 200;

        var talentBatch = new List<PgyTalent>(batch);
        var contactIds = new List<string>(batch);

        using var cmd = src.CreateCommand();
        cmd.CommandText = """
            SELECT daren_id, name, followers, city, sales_volume, collect_source,
                   wechat_id, phone, collected_at, created_at, note, volume, tags, platform
            FROM talents
            ORDER BY id
            """;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            read++;
            var hostId = Str(r, 0);
            if (string.IsNullOrWhiteSpace(hostId)) { skippedNoId++; continue; }

            try
            {
                var tier = Str(r, 4);
                // CollectedAt falls back from collected_at to created_at, then to the current UTC
                // time.
                var t = new PgyTalent
                {
                    HostId = hostId!.Trim(),
                    Nickname = Str(r, 1) ?? "",
                    Fans = Int(r, 2),
                    City = Str(r, 3),
                    SaleAmountTier = tier,
                    SaleAmountAvg = null,
                    Source = "历史导入·" + (Str(r, 5) ?? "手动导入"),
                    CollectedAt = Dt(r, 8) ?? Dt(r, 9) ?? DateTime.UtcNow
                };

                var extra = new Dictionary<string, object?>();
                var lowerBound = ParseTierLowerBound(tier);
                if (lowerBound.HasValue)
                {
                    extra["tierLowerBound"] = lowerBound;
                    extra["tierEstimated"] = true;
                }
                if (Str(r, 10) is { Length: >0 } n) extra["legacyNote"] = n;
                if (Str(r, 11) is { Length: >0 } v) extra["legacyFansTier"] = v;
                if (Str(r, 12) is { Length: >0 } tgs) extra["legacyTags"] = tgs;
                extra["importedFrom"] = "DarenAssist";
                t.ExtraJson = JsonSerializer.Serialize(extra, ExtraOpts);

                var wechat = Str(r, 6);
                var phone = Str(r, 7);
                // Either contact field being non-blank routes the row here. imported rises by one
                // whether the upsert inserted or updated.
                if (!string.IsNullOrWhiteSpace(wechat) || !string.IsNullOrWhiteSpace(phone))
                {
                    // 有联系方式：先 Upsert 再 SaveContact，并单独入队
                    talents.Upsert(t);
                    talents.SaveContact(t.HostId, phone, wechat, "历史导入");
                    contactIds.Add(t.HostId);
                    withContact++;
                    imported++;
                }
                else
                {
                    talentBatch.Add(t); // 已独立 Upsert 过的不放入批量
                }

                // Progress is reported only on these flushes, so a run where every row has
                // contacts reports only at the end.
                if (talentBatch.Count >= batch)
                {
                    // 先取出本批并清空，失败也不随后续行重试、重复计数；入库失败则整批记失败（本行由外层记）
                    var rows = talentBatch.ToArray();
                    talentBatch.Clear();
                    int ins, upd;
                    try { (ins, upd) = talents.UpsertMany(rows); }
                    catch { failed += rows.Length - 1; throw; }
                    imported += ins + upd;
                    cloud?.EnqueueTalents(rows);
                    report?.Invoke(read, total, $"已导入 {imported}");
                }
                if (contactIds.Count >= batch)
                {
                    try { foreach (var id in contactIds) cloud?.EnqueueWithContact(id); }
                    finally { contactIds.Clear(); }
                }
            }
            catch { failed++; }
        }

        // Flushes the final partial batch. Without this, up to 199 non-contact rows would never be
        // saved or queued.
        if (talentBatch.Count > 0)
        {
            var (ins, upd) = talents.UpsertMany(talentBatch);
            imported += ins + upd;
            cloud?.EnqueueTalents(talentBatch);
        }
        foreach (var id in contactIds) cloud?.EnqueueWithContact(id);

        report?.Invoke(read, total, "完成");
        return new Stat(read, imported, skippedNoId, withContact, failed);
    }

    /// <summary>"30～40万" / "被锁" / "30万以下" / "无" → 下界（元）。被锁返回 null。</summary>
    public static long? ParseTierLowerBound(string? tier)
    {
        if (string.IsNullOrWhiteSpace(tier)) return null;
        var s = tier.Trim();
        if (s.Contains("被锁") || s.Contains("未知") || s.Contains("超过"))
            return null;
        // Takes only the first number. For "30～40万" it matches "30" without a unit, but the line
        // below still finds 万 in the string, giving 300000.
        var m = Regex.Match(s, @"(\d+(?:\.\d+)?)\s*(万|w|W)?");
        if (!m.Success) return null;
        if (!double.TryParse(m.Groups[1].Value, out var n)) return null;
        var v = m.Groups[2].Success || Regex.IsMatch(s, "[万wW]") ? n * 10000 : n;
        // Any "below" wording means a lower bound of zero. For example, "30万以下" returns 0 after
        // the number is parsed.
        if (s.Contains("以下") || s.Contains("不足")) return 0L;
        return (long)Math.Round(v);
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null. Other text is returned trimmed.
    /// </summary>
    private static string? Str(SqliteDataReader r, int i) =>
        r.IsDBNull(i) ? null : (string.IsNullOrWhiteSpace(r.GetString(i)) ? null : r.GetString(i).Trim());

    private static int? Int(SqliteDataReader r, int i) =>
        r.IsDBNull(i) ? null : SafeInt(r, i);
    private static int? SafeInt(SqliteDataReader r, int i)
    {
        // A value GetInt32 cannot convert yields null instead of failing the row.
        try { return r.GetInt32(i); } catch { return null; }
    }

    private static DateTime? Dt(SqliteDataReader r, int i)
    {
        if (r.IsDBNull(i)) return null;
        // RoundtripKind keeps any offset or Z in the text. Unparseable text gives null.
        return DateTime.TryParse(r.GetString(i), null, DateTimeStyles.RoundtripKind, out var d) ? d.ToUniversalTime() : null;
    }

    public sealed record Stat(int Read, int Imported, int SkippedNoId, int WithContact, int Failed)
    {
        public override string ToString() =>
            $"读取 {Read}、导入 {Imported}（其中带联系方式 {WithContact}）、跳过无ID {SkippedNoId}、失败 {Failed}";
    }
}
