/*
 * Converts tier labels between forms: Normalize rewrites the w/W unit as 万, Derive maps an exact
 * yuan amount to a fixed tier label, and LowerBound reads a label's lower limit in yuan after
 * passing it through Normalize.
 */
using System.Text.RegularExpressions;

namespace PgyBd.Core.Text;

/// <summary>把 API 原样文案「NW以上/N-Mw/NW以下」统一成「万」。</summary>
public static class TierText
{
    public static string? Normalize(string? tier)
    {
        if (string.IsNullOrWhiteSpace(tier)) return null;
        var s = tier.Trim();
        // Text with no w or W comes back trimmed but otherwise unchanged.
        if (s.IndexOf('w') < 0 && s.IndexOf('W') < 0) return s;   // 已是「万」或无单位
        return s
            .Replace("w以上", "万以上").Replace("W以上", "万以上")
            .Replace("w以下", "万以下").Replace("W以下", "万以下")
            .Replace("w-", "万-").Replace("W-", "万-")
            .Replace("w", "万").Replace("W", "万");
    }

    /// <summary>
    /// 由精确元值推一个约定分档（v1 下限选项 = 10万起）。
    /// API 的固定分档与我们的下限不对齐（见设计文档 §0），服务端一律用这个函数重算，
    /// 绝不拿 API 的文案当阈值用。
    /// </summary>
    public static string Derive(long yuan) => yuan switch
    {
        >= 5_000_000 => "500万以上",
        >= 2_000_000 => "200万-500万",
        >= 1_000_000 => "100万-200万",
        >= 750_000 => "75万-100万",
        >= 500_000 => "50万-75万",
        >= 250_000 => "25万-50万",
        >= 100_000 => "10万-25万",
        >= 75_000 => "7.5万-10万",
        >= 50_000 => "5万-7.5万",
        >= 25_000 => "2.5万-5万",
        >= 10_000 => "1万-2.5万",
        _ => "1万以下",
    };

    /// <summary>从文案猜下限（元）。v1 只用来判断「能否过门槛」的粗粒度过滤。</summary>
    public static long? LowerBound(string? tier)
    {
        var t = Normalize(tier);
        if (string.IsNullOrWhiteSpace(t)) return null;
        // Labels meaning below a value give 0 before any number is read, e.g. "1万以下" gives 0.
        if (t.Contains("以下") || t.Contains("不足")) return 0;
        if (t.Contains("被锁") || t.Contains("未知")) return null;
        var m = Regex.Match(t, @"(\d+(?:\.\d+)?)\s*(万)?");
        if (!m.Success || !double.TryParse(m.Groups[1].Value, out var v)) return null;
        // A number directly followed by 万 is scaled by 10000, e.g. "50万以上" gives 500000.
        return (long)Math.Round(m.Groups[2].Success ? v * 10000 : v);
    }
}
