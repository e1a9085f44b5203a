/*
 * Turns the JSON body of a ranking-list response into a RankPage holding the reported total and
 * one PgyTalent per usable entry. ParseRankList checks the envelope and walks data.kol_growups.
 * ParseOne maps each entry and its nested kol and invitation_info objects onto PgyTalent, stamping
 * the caller's source and collection time, and rarer fields go into a camelCase JSON bag in
 * ExtraJson. The reading helpers take a property only when it exists with the expected JSON kind,
 * so missing or mistyped fields become null instead of throwing.
 */
using System.Text.Json;
using System.Text.Unicode;
using System.Text.Encodings.Web;
using PgyBd.Core.Domain;

namespace PgyBd.Core.Text;

/// <summary>把 PGY 回包猜测并抽取为结构化达人行。幂等纯函数，无 IO、无副作用。</summary>
public static class PgyListParser
{
    private static readonly JsonSerializerOptions ExtraJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    public static RankPage ParseRankList(string json, string source, DateTime collectedAt)
    {
        var list = new List<PgyTalent>();
        // Blank input, malformed JSON, or a body without an object-valued data property all give
        // total 0 and an empty list rather than an exception.
        if (string.IsNullOrWhiteSpace(json)) return new RankPage(0, list);

        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch { return new RankPage(0, list); }

        using (doc)
        {
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return new RankPage(0, list);

            // A missing or non-numeric total_count counts as 0; the total comes from the response,
            // not from how many entries parsed.
            var total = GetInt(data, "total_count") ?? 0;
            if (data.TryGetProperty("kol_growups", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in arr.EnumerateArray())
                {
                    var t = ParseOne(el, source, collectedAt);
                    // Entries with no host_id anywhere are dropped, so the list can be shorter
                    // than the array.
                    if (t != null) list.Add(t);
                }
            }
            return new RankPage(total, list);
        }
    }

    private static PgyTalent? ParseOne(JsonElement el, string source, DateTime collectedAt)
    {
        // 平台 bug 兼容：host_id 可能不在外层而在 kol 子对象里
        var hostId = GetStr(el, "host_id");
        var hasKol = el.TryGetProperty("kol", out var kol) && kol.ValueKind == JsonValueKind.Object;
        // Example: an entry with no host_id of its own but with kol.host_id set still yields a
        // talent keyed by the nested value.
        if (string.IsNullOrWhiteSpace(hostId) && hasKol) hostId = GetStr(kol, "host_id");
        if (string.IsNullOrWhiteSpace(hostId)) return null;

        // collectedAt is stored exactly as passed; nothing here converts it to UTC.
        var t = new PgyTalent
        {
            HostId = hostId!,
            Source = source,
            CollectedAt = collectedAt,
            Ranking = GetInt(el, "ranking"),
            RankingTimes = GetInt(el, "ranking_times"),
            RecentLiveCount = GetInt(el, "recent_sale_live_count"),
            CustomerUnitPrice = GetStr(el, "customer_unit_price"),
            SaleAmountAvg = GetLong(el, "sale_amount_avg"),
            InvitationId = GetLong(el, "invitation_id"),
        };

        if (hasKol)
        {
            // Nickname stays non-null: a missing or blank host_name becomes an empty string.
            t.Nickname = GetStr(kol, "host_name") ?? "";
            t.Fans = GetInt(kol, "fans_num");
            t.City = GetStr(kol, "frequent_city");
            t.Province = GetStr(kol, "frequent_province_name");
            t.Avatar = GetStr(kol, "host_image");
            t.Gender = GetStr(kol, "gender");
            t.RedId = GetStr(kol, "red_id");
            t.NoteReadMedian = GetInt(kol, "note_read_median_num");
            t.Categories = JoinArray(kol, "top2_category_list");
            t.Persona = JoinArray(kol, "anchor_charactor_set");
        }

        if (el.TryGetProperty("invitation_info", out var inv) && inv.ValueKind == JsonValueKind.Object)
        {
            // ??= keeps an invitation_id found on the entry itself and falls back to the one
            // inside invitation_info only when that is null.
            t.InvitationId ??= GetLong(inv, "invitation_id");
            t.UninvitableReason = GetStr(inv, "uninvitable_reason");
        }

        // 稀有但怕丢的字段进 extra（camelCase 给 JS 展板读）
        var extra = new Dictionary<string, object?>();
        AddIfPresent(extra, el, "pre_ranking");
        AddIfPresent(extra, el, "growup_rate");
        AddIfPresent(extra, el, "recent_max_sale_per_live");
        AddIfPresent(extra, el, "merchant_status");
        AddIfPresent(extra, el, "is_seller_visibility");
        if (hasKol)
        {
            AddIfPresent(extra, kol, "author_taxonomy");
            AddIfPresent(extra, kol, "mcn");
            AddIfPresent(extra, kol, "is_star");
        }
        if (el.TryGetProperty("buyer_tags", out var bt) && bt.ValueKind == JsonValueKind.Array)
        {
            // Elements that are not objects or lack a non-blank tag_name are skipped; buyerTags is
            // set only when at least one name remains.
            var names = bt.EnumerateArray().Select(x => GetStr(x, "tag_name")).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            if (names.Count > 0) extra["buyerTags"] = names;
        }
        if (extra.Count > 0)
        {
            // A serialization failure leaves ExtraJson null but still returns the talent.
            try { t.ExtraJson = JsonSerializer.Serialize(extra, ExtraJsonOptions); }
            catch { /* extra never sank a talent */ }
        }
        return t;
    }

    private static string? GetStr(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return null;
        // Blank strings count as absent, so callers never receive an empty string from here.
        if (v.ValueKind != JsonValueKind.String) return null;
        var s = v.GetString();
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    private static int? GetInt(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind != JsonValueKind.Number) return null;
        if (v.TryGetInt32(out var i)) return i;
        // A number with a fraction fails TryGetInt32 and is truncated toward zero through double,
        // e.g. 12.7 becomes 12.
        if (v.TryGetDouble(out var d)) return (int)d;
        return null;
    }

    private static long? GetLong(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind != JsonValueKind.Number) return null;
        if (v.TryGetInt64(out var i)) return i;
        // Same fallback as GetInt for 64-bit values, e.g. 92.9 becomes 92.
        if (v.TryGetDouble(out var d)) return (long)d;
        return null;
    }

    private static string? JoinArray(JsonElement el, string name, string sep = " / ")
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind != JsonValueKind.Array) return null;
        var items = v.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
        // Non-string and blank items are dropped before joining, e.g. ["a", "", "b"] gives "a /
        // b"; nothing left gives null.
        return items.Count == 0 ? null : string.Join(sep, items!);
    }

    private static void AddIfPresent(Dictionary<string, object?> bag, JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return;
        switch (v.ValueKind)
        {
            // Strings are stored as they are, empty ones included, unlike GetStr.
            case JsonValueKind.String: bag[ToCamel(name)] = v.GetString(); break;
            case JsonValueKind.Number:
                if (v.TryGetInt64(out var i)) bag[ToCamel(name)] = i;
                else if (v.TryGetDouble(out var d)) bag[ToCamel(name)] = Math.Round(d, 4);
                break;
            case JsonValueKind.True: bag[ToCamel(name)] = true; break;
            case JsonValueKind.False: bag[ToCamel(name)] = false; break;
        }
    }

    private static string ToCamel(string snake)
    {
        // Example: "recent_max_sale_per_live" becomes "recentMaxSalePerLive"; empty segments are
        // dropped, so a name made only of underscores is returned unchanged.
        var parts = snake.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return snake;
        return parts[0] + string.Concat(parts.Skip(1).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
    }
}
