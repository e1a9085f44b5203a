/*
 * Turns a JSON response into a BuyerPage. Parse checks the envelope, reads the paging numbers from
 * the data object and hands each element of distributor_info_list to ParseOne. ParseOne fills a
 * PgyTalent from distributor_data_info, invitation_info and distributor_extra_info. It also
 * gathers selected metrics, a category tree and live plan details into a dictionary that it
 * serializes into ExtraJson. The Get helpers return null instead of throwing when the element is
 * not an object, the key is absent or the value kind differs, so a missing or mistyped field
 * leaves most properties null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PgyBd.Core.Domain;

namespace PgyBd.Core.Text;

/// <summary>
/// 服务端 Ark 数据解析。响应 {code,msg,ts,data}；
/// data 必须为 object，否则返回空页（防 null 代入 NRE）。
/// </summary>
public static class ArkBuyerParser
{
    /// <summary>
    /// Parse swallows malformed input instead of throwing: blank text, a parse exception or a data
    /// value that is not an object all give a page of zeros with an empty list.
    /// </summary>
    public static BuyerPage Parse(string json, string source, DateTime collectedAt)
    {
        var list = new List<PgyTalent>();
        if (string.IsNullOrWhiteSpace(json)) return new BuyerPage(0, 0, 0, list);
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch { return new BuyerPage(0, 0, 0, list); }
        // The document is disposed on return; the page only holds strings and numbers copied out
        // of it, so nothing refers to the disposed document.
        using (doc)
        {
            if (!doc.RootElement.TryGetProperty("data", out var data)
                || data.ValueKind != JsonValueKind.Object)
                return new BuyerPage(0, 0, 0, list);
            // Absent or non-numeric paging fields default to 0 rather than null.
            var total = GetLong(data, "total") ?? 0;
            var pageTotal = GetInt(data, "page_total") ?? 0;
            var seed = GetLong(data, "seed") ?? 0;
            // If the list is missing or not an array, the page still carries the counts but has no
            // talents.
            if (data.TryGetProperty("distributor_info_list", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    var t = ParseOne(item, source, collectedAt);
                    if (t != null) list.Add(t);
                }
            }
            return new BuyerPage(total, pageTotal, seed, list);
        }
    }

    /// <summary>
    /// Returning null tells Parse to skip the element, which happens without distributor_data_info
    /// or a non-blank distributor_id.
    /// </summary>
    private static PgyTalent? ParseOne(JsonElement el, string source, DateTime collectedAt)
    {
        if (!el.TryGetProperty("distributor_data_info", out var d) || d.ValueKind != JsonValueKind.Object)
            return null;
        var hid = GetStr(d, "distributor_id");
        if (string.IsNullOrWhiteSpace(hid)) return null;
        var t = new PgyTalent
        {
            HostId = hid!,
            Nickname = GetStr(d, "distributor_name") ?? "",
            RedId = GetStr(d, "red_id"),
            Avatar = GetStr(d, "avatar"),
            Gender = GetStr(d, "sex"),
            Fans = GetInt(d, "fans_num"),
            Source = source,
            CollectedAt = collectedAt,
            SaleAmountAvg = GetLong(d, "avg_sale_amount_value"),
            SaleAmountTier = TierText.Normalize(GetStr(d, "avg_sale_amount")),
            CustomerUnitPrice = GetStr(d, "atv"),
            NoteReadMedian = GetInt(d, "note_read_median_num"),
            RecentLiveCount = GetInt(d, "live_day_cnt"),
            Categories = JoinFirstCategories(d),
            LiveViewerNum = GetInt(d, "live_viewer_num"),
            AvgLiveViewer = ParseIntLoose(d, "avg_live_viewer_num"),
            MaxOnline = GetInt(d, "max_online_people_num"),
            ActiveFansRate = GetDouble(d, "active_fans_rate"),
            NoteEngageMedian = GetInt(d, "note_engage_median"),
            ContentTags = JoinStrArray(d, "content_categorys", 8),
            BrandGmvTier = TierText.Normalize(GetStr(d, "cooperative_brand_agmv")),
            MaxLiveIncomeTier = TierText.Normalize(GetStr(d, "max_klive_seller_real_income_amt")),
        };
        // The location is split on ASCII spaces only: "Guangdong Shenzhen" gives Province
        // "Guangdong" and City "Shenzhen", "A B C" keeps A and C and drops B, and a single token
        // becomes City with Province left unset.
        var city = GetStr(d, "city");
        if (!string.IsNullOrWhiteSpace(city))
        {
            var p = city.Split(' ').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            if (p.Length >= 2) { t.Province = p[0]; t.City = p[^1]; }
            else t.City = city;
        }
        if (el.TryGetProperty("invitation_info", out var inv) && inv.ValueKind == JsonValueKind.Object)
        {
            t.InvitationId = GetLong(inv, "invitation_id");
            t.UninvitableReason = GetStr(inv, "uninvitable_reason");
        }
        // 卡片详情核心指标包 → 打平进 ExtraJson
        var bag = new Dictionary<string, object?>();
        // Bag keys are camelCase. AddNum keeps integers as long and rounds other numbers to 4
        // places, so active_fans_rate 0.123456 is stored as 0.1235 while ActiveFansRate keeps the
        // full double.
        AddNum(bag, d, "live_viewer_num", "liveViewerNum");
        // AddStr only records this field when it arrives as a string; a numeric value still
        // reaches AvgLiveViewer through ParseIntLoose but is left out of the bag.
        AddStr(bag, d, "avg_live_viewer_num", "avgLiveViewerNum");
        AddNum(bag, d, "max_online_people_num", "maxOnlinePeopleNum");
        AddNum(bag, d, "active_fans_rate", "activeFansRate");
        AddNum(bag, d, "note_engage_median", "noteEngageMedian");
        AddNum(bag, d, "bcoo_order_cnt", "bcooOrderCnt");
        AddNum(bag, d, "distribution_live_num", "distributionLiveNum");
        AddStr(bag, d, "cooperative_brand_agmv", "cooperativeBrandAgmv");
        AddStr(bag, d, "max_klive_seller_real_income_amt", "maxLiveIncomeAmt");
        AddStrArray(bag, d, "content_categorys", "contentCategories");
        // 类目树保结构（基础表 Categories 不覆盖）
        if (d.TryGetProperty("distribution_category", out var dc) && dc.ValueKind == JsonValueKind.Array)
        {
            // Unlike JoinFirstCategories, the tree is not de-duplicated or capped, and each entry
            // serializes as {"first":...,"subs":[...]} with subs possibly empty.
            var cats = new List<object?>();
            foreach (var it in dc.EnumerateArray())
            {
                var first = GetStr(it, "first_category");
                if (string.IsNullOrWhiteSpace(first)) continue;
                var subs = new List<string>();
                if (it.TryGetProperty("second_category", out var scat) && scat.ValueKind == JsonValueKind.Array)
                    subs.AddRange(scat.EnumerateArray()
                        .Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString()!)
                        .Where(x => !string.IsNullOrWhiteSpace(x)));
                cats.Add(new { first, subs });
            }
            if (cats.Count > 0) bag["categoryTree"] = cats;
        }
        if (el.TryGetProperty("distributor_extra_info", out var x) && x.ValueKind == JsonValueKind.Object)
        {
            t.Grade = GetInt(x, "grade");
            if (x.TryGetProperty("live_plan", out var lp) && lp.ValueKind == JsonValueKind.Object)
            {
                t.LivePlanTitle = GetStr(lp, "title");
                t.LivePlanReserve = GetStr(lp, "reservation_number");
                // start_time is read as Unix milliseconds. Zero or negative values are skipped,
                // and an out-of-range value throws inside the try, which leaves LivePlanAt null.
                var ms = GetLong(lp, "start_time");
                if (ms.HasValue && ms > 0)
                    try { t.LivePlanAt = DateTimeOffset.FromUnixTimeMilliseconds(ms.Value).UtcDateTime; } catch { }
            }
            AddNum(bag, x, "grade", "grade");
            AddStr(bag, x, "willing_commsion", "willingCommission");
            AddStr(bag, x, "latest_live_plan", "latestLivePlan");
            // Only a presence flag goes into the bag; the telephone value itself is never copied.
            if (!string.IsNullOrWhiteSpace(GetStr(x, "telephone")))
                bag["hasEncryptedTel"] = true; // 仅标记存在加密联系方式
            // live_plan is read a second time for the bag. Here startTime is kept even when zero
            // or negative, unlike the LivePlanAt conversion above.
            if (x.TryGetProperty("live_plan", out var lpb) && lpb.ValueKind == JsonValueKind.Object)
            {
                var plan = new Dictionary<string, object?>();
                var tt = GetStr(lpb, "title"); if (tt != null) plan["title"] = tt;
                var rv = GetStr(lpb, "reservation_number"); if (rv != null) plan["reservation"] = rv;
                var ms = GetLong(lpb, "start_time"); if (ms.HasValue) plan["startTime"] = ms.Value;
                var gc = GetInt(lpb, "plan_goods_count"); if (gc.HasValue) plan["goodsCount"] = gc.Value;
                if (plan.Count > 0) bag["livePlan"] = plan;
            }
        }
        // ExtraJson stays unset when the bag is empty or serialization throws.
        if (bag.Count > 0)
        {
            try { t.ExtraJson = JsonSerializer.Serialize(bag, ExtraOpts); } catch { }
        }
        return t;
    }

    /// <summary>
    /// Returns up to 6 distinct first categories in input order, compared case-sensitively and
    /// joined with " / ". For example, Food, Beauty, Food gives "Food / Beauty".
    /// </summary>
    private static string? JoinFirstCategories(JsonElement d)
    {
        if (!d.TryGetProperty("distribution_category", out var dc) || dc.ValueKind != JsonValueKind.Array)
            return null;
        var firsts = dc.EnumerateArray()
            .Select(c => GetStr(c, "first_category"))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.Ordinal)
            .Take(6)
            .ToList();
        return firsts.Count == 0 ? null : string.Join(" / ", firsts);
    }

    /// <summary>
    /// Returns the value trimmed, and null for absent, non-string, empty or whitespace-only values.
    /// </summary>
    private static string? GetStr(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind != JsonValueKind.String) return null;
        var s = v.GetString();
        return string.IsNullOrWhiteSpace(s) ? null : s!.Trim();
    }
    /// <summary>
    /// Numbers that do not fit Int32 exactly, such as 12.7, fall back to a double cast that
    /// truncates toward zero, giving 12.
    /// </summary>
    private static int? GetInt(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind != JsonValueKind.Number) return null;
        if (v.TryGetInt32(out var i)) return i;
        if (v.TryGetDouble(out var d)) return (int)d;
        return null;
    }
    /// <summary>
    /// Unlike GetInt, fractional values are rounded with Math.Round's default to-even mode, so 12.5
    /// gives 12 and 13.5 gives 14.
    /// </summary>
    private static long? GetLong(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind != JsonValueKind.Number) return null;
        if (v.TryGetInt64(out var i)) return i;
        if (v.TryGetDouble(out var d)) return (long)Math.Round(d);
        return null;
    }
    private static double? GetDouble(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind != JsonValueKind.Number) return null;
        // Non-numeric values such as "0.5" as a string yield null.
        return v.TryGetDouble(out var d) ? d : null;
    }

    /// <summary>宽容解析：线上有时是数字、有时是字符串（"38"）。</summary>
    private static int? ParseIntLoose(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number)
        {
            if (v.TryGetInt32(out var i)) return i;
            if (v.TryGetDouble(out var d)) return (int)d;
            return null;
        }
        // A string value is trimmed before parsing, so " 38 " gives 38. Text that int.TryParse
        // rejects, such as "38.5", gives null.
        if (v.ValueKind == JsonValueKind.String)
        {
            var s = v.GetString();
            if (!string.IsNullOrWhiteSpace(s) && int.TryParse(s!.Trim(), out var i2)) return i2;
        }
        return null;
    }

    /// <summary>
    /// Keeps only non-blank strings, removes exact duplicates and keeps the first take values, 8 by
    /// default, joined with " / ". Returns null if none remain.
    /// </summary>
    private static string? JoinStrArray(JsonElement el, string name, int take = 8)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return null;
        var vals = arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString()!).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal)
            .Take(take).ToList();
        return vals.Count == 0 ? null : string.Join(" / ", vals);
    }

    private static void AddStr(Dictionary<string, object?> bag, JsonElement el, string src, string key)
    {
        // GetStr has already trimmed the value and turned blanks into null, so only non-blank text
        // is stored.
        var v = GetStr(el, src); if (v != null) bag[key] = v;
    }
    private static void AddNum(Dictionary<string, object?> bag, JsonElement el, string src, string key)
    {
        // Non-numeric values, including numbers sent as strings, are skipped without writing the
        // key.
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(src, out var v)) return;
        if (v.ValueKind != JsonValueKind.Number) return;
        if (v.TryGetInt64(out var i)) bag[key] = i;
        else if (v.TryGetDouble(out var d)) bag[key] = Math.Round(d, 4);
    }
    private static void AddStrArray(Dictionary<string, object?> bag, JsonElement el, string src, string key)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(src, out var arr)) return;
        if (arr.ValueKind != JsonValueKind.Array) return;
        // Unlike JoinStrArray, duplicates are kept and up to 20 values are stored as a list rather
        // than joined.
        var vals = arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString()!).Where(x => !string.IsNullOrWhiteSpace(x)).Take(20).ToList();
        if (vals.Count > 0) bag[key] = vals;
    }

    private static readonly JsonSerializerOptions ExtraOpts = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All),
    };
}
