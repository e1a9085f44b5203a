/*
 * Exercises the JSON parsers and the tier-text helper with fixed input and one fixed collection
 * time. Rank rows take host_id either from the nested kol object or from the row itself, and a row
 * with neither is dropped. Buyer rows map the distributor fields, split the city into province and
 * city, and round the sale values. Fields without a property of their own go into ExtraJson.
 * Malformed or non-object data yields an empty page instead of an exception. TierText rewrites w
 * units, derives a bucket from an amount, and reads a tier's lower bound as a number.
 */
using PgyBd.Core.Text;
using Xunit;

namespace PgyBd.Tests;

public class ParserTests
{
    /// <summary>
    /// A fixed UTC instant, so CollectedAt can be compared exactly; every parsed item must carry
    /// it.
    /// </summary>
    private static readonly DateTime At = new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

    [Fact]
    public void RankList_TakesHostIdFromKolAndSkipsRowsWithout()
    {
        var json = """
            {"data":{"total_count":3,"kol_growups":[
              {"ranking":1,"sale_amount_avg":123456,"growup_rate":0.5,"kol":{"host_id":"aaaaaaaaaaaaaaaaaaaaaaaa","host_name":"甲","fans_num":900,"top2_category_list":["美妆","服饰"]}},
              {"host_id":"bbbbbbbbbbbbbbbbbbbbbbbb","ranking":2,"invitation_info":{"invitation_id":7,"uninvitable_reason":"满额"}},
              {"ranking":3,"kol":{"host_name":"无ID"}}]}}
            """;
        // Total comes from total_count (3) even though only two of the three rows survive.
        var page = PgyListParser.ParseRankList(json, "match_auto", At);
        Assert.Equal(3, page.Total);
        Assert.Equal(2, page.Items.Count);
        var a = page.Items[0];
        // Categories joins top2_category_list with " / ".
        Assert.Equal(("aaaaaaaaaaaaaaaaaaaaaaaa", "甲", 900, 123456L, "美妆 / 服饰"), (a.HostId, a.Nickname, a.Fans!.Value, a.SaleAmountAvg!.Value, a.Categories));
        // growup_rate has no property of its own, so it lands in ExtraJson under a camelCase key.
        Assert.Equal("""{"growupRate":0.5}""", a.ExtraJson);
        // The second row has host_id at its top level and no kol object; its invitation fields
        // come from invitation_info.
        Assert.Equal((7L, "满额"), (page.Items[1].InvitationId!.Value, page.Items[1].UninvitableReason));
        Assert.All(page.Items, t => Assert.Equal(At, t.CollectedAt));
    }

    /// <summary>
    /// Covers an array, a null, non-JSON text and an empty string as the data value or the whole
    /// body.
    /// </summary>
    [Theory]
    [InlineData("""{"data":[1,2]}""")]
    [InlineData("""{"data":null}""")]
    [InlineData("not json")]
    [InlineData("")]
    public void BothParsers_GiveEmptyPageWhenDataIsNotAnObject(string json)
    {
        Assert.Empty(PgyListParser.ParseRankList(json, "s", At).Items);
        var b = ArkBuyerParser.Parse(json, "s", At);
        // Total, PageTotal and Seed all fall back to zero.
        Assert.Equal((0L, 0, 0L), (b.Total, b.PageTotal, b.Seed));
        Assert.Empty(b.Items);
    }

    [Fact]
    public void Buyer_MapsFieldsAndSplitsCity()
    {
        var json = """
            {"code":0,"data":{"total":41,"page_total":9,"seed":77,"distributor_info_list":[
              {"distributor_data_info":{"distributor_id":"cccccccccccccccccccccccc","distributor_name":"乙","fans_num":5,
                "avg_sale_amount_value":52000.6,"avg_sale_amount":"5w-10w","city":" 广东  深圳 ","avg_live_viewer_num":"38",
                "distribution_category":[{"first_category":"食品","second_category":["零食"]},{"first_category":"食品"}]},
               "distributor_extra_info":{"grade":3,"live_plan":{"title":"周五开播","start_time":1700000000000}}},
              {"distributor_data_info":{"distributor_name":"缺ID"}},
              {"distributor_data_info":{"distributor_id":"dddddddddddddddddddddddd","city":"上海"}}]}}
            """;
        var p = ArkBuyerParser.Parse(json, "match_auto", At);
        // The row without distributor_id is skipped, leaving 2 items; total, page_total and seed
        // are copied as given.
        Assert.Equal((41L, 9, 77L, 2), (p.Total, p.PageTotal, p.Seed, p.Items.Count));
        var t = p.Items[0];
        // The padded city string is trimmed and split on runs of spaces: the first word is the
        // province, the second the city.
        Assert.Equal(("广东", "深圳"), (t.Province, t.City));
        // 52000.6 rounds to 52001, "5w-10w" is normalized, the viewer string "38" becomes an int,
        // and the duplicate first_category appears only once in Categories.
        Assert.Equal((52001L, "5万-10万", 38, "食品", 3, "周五开播"), (t.SaleAmountAvg!.Value, t.SaleAmountTier, t.AvgLiveViewer!.Value, t.Categories, t.Grade!.Value, t.LivePlanTitle));
        // start_time is read as Unix milliseconds and converted to a UTC DateTime.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1700000000000).UtcDateTime, t.LivePlanAt);
        // categoryTree keeps both entries, including the duplicate, and gives an empty subs list
        // where second_category is absent.
        Assert.Contains("\"categoryTree\":[{\"first\":\"食品\",\"subs\":[\"零食\"]},{\"first\":\"食品\",\"subs\":[]}]", t.ExtraJson);
        // A one-word city leaves Province null.
        Assert.Equal((null, "上海"), (p.Items[1].Province, p.Items[1].City));
    }

    [Fact]
    public void TierText_NormalizesDerivesAndBounds()
    {
        // Normalize trims the text and turns the W unit, in either case, into the 万 unit.
        Assert.Equal("50万以上", TierText.Normalize(" 50W以上 "));
        Assert.Equal("1万-2.5万", TierText.Normalize("1w-2.5w"));
        // Whitespace-only input gives null rather than an empty tier.
        Assert.Null(TierText.Normalize("  "));
        // Bucket edges: 9,999 falls into the lowest bucket, 10,000 opens the next one, and
        // 5,000,000 reaches the top bucket.
        Assert.Equal("1万以下", TierText.Derive(9_999));
        Assert.Equal("1万-2.5万", TierText.Derive(10_000));
        Assert.Equal("500万以上", TierText.Derive(5_000_000));
        // The lower bound comes from the first amount: 2.5w is 2.5 × 10,000 = 25,000. A "below"
        // tier gives 0, text with no amount gives null, and a plain amount is taken as it stands.
        Assert.Equal(25_000L, TierText.LowerBound("2.5w-5w"));
        Assert.Equal(0L, TierText.LowerBound("1W以下"));
        Assert.Null(TierText.LowerBound("被锁"));
        Assert.Equal(300L, TierText.LowerBound("300元"));
    }
}
