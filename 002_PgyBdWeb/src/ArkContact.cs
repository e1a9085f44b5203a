/*
 * Asks the platform, through the logged-in browser page, whether a creator permits phone and
 * WeChat sharing, then queries the contact record and returns an ArkContact. The permission step
 * stops early only when both flags are explicitly false. Any failure in that step falls through to
 * the query. Blank or asterisk-masked values become null, and the note reports which ones were
 * found.
 */
using System.Text.Json;

namespace PgyBd.Web;

/// <summary>
/// Ok is false only for an empty ID, a failed request, a platform failure or an unparsable reply.
/// An answered query with no contacts still has Ok set to true.
/// </summary>
public sealed record ArkContact(bool Ok, string? Phone, string? Wechat, string Note);

public static class ArkContactApi
{
    private const string AuthUrl  = "/app_api/edith/distribution/selection-center/query/buyer/contact/auth";
    private const string QueryUrl = "/app_api/edith/distribution/selection-center/contact/info/query";
    private const string SourcePage = "/app-distribution/live-broadcast/kol";

    public static async Task<ArkContact> FetchAsync(
        BrowserPanel browser, string buyerId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(buyerId)) return new(false, null, null, "达人ID为空");

        bool telOk = true, wxOk = true;

        // 先问权限：达人有没有开这两个开关。
        var authBody = JsonSerializer.Serialize(new { buyer_id = buyerId });
        var a = await browser.PageFetchAsync(AuthUrl, "POST", authBody, null, 20000);
        if (a.Ok)
        {
            try
            {
                using var doc = JsonDocument.Parse(a.Body);
                if (doc.RootElement.TryGetProperty("data", out var d))
                {
                    // A missing tel_auth, or one that is true, null or anything but JSON false,
                    // leaves telOk true, so only an explicit false blocks.
                    telOk = !(d.TryGetProperty("tel_auth", out var t) && t.ValueKind == JsonValueKind.False);
                    wxOk = !(d.TryGetProperty("wechat_auth", out var w) && w.ValueKind == JsonValueKind.False);
                }
            }
            catch { /* 查不出权限就照常查 */ }
        }
        // If only one flag is false, the query still runs and returns both fields.
        if (!telOk && !wxOk)
            return new ArkContact(true, null, null, "该达人未开放联系方式");

        // 再查联系方式。
        var infoBody = JsonSerializer.Serialize(new
        {
            source = "BUYER_CONTACT_INFO",
            buyer_id = buyerId,
            source_page = SourcePage,
            view_type = 2,
        });
        var q = await browser.PageFetchAsync(QueryUrl, "POST", infoBody, null, 20000);
        if (!q.Ok) return new ArkContact(false, null, null, "查询失败：" + q.Error);

        try
        {
            using var doc = JsonDocument.Parse(q.Body);
            var root = doc.RootElement;
            // A missing success property is treated as success.
            if (root.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.False)
            {
                var msg = root.TryGetProperty("msg", out var m) ? (m.GetString() ?? "") : "";
                return new ArkContact(false, null, null, "平台返回失败：" + (msg.Length > 0 ? msg : "未知"));
            }
            if (!root.TryGetProperty("data", out var data)
                || !data.TryGetProperty("contact_info", out var info)
                || info.ValueKind != JsonValueKind.Object)
                return new ArkContact(true, null, null, "返回里没有联系方式");

            var phone = Clean(info, "tel");
            var wechat = Clean(info, "wechat");
            // A value such as 138****0000 holds an asterisk and is dropped, so only whole values
            // reach the caller.
            if (phone is not null && phone.Contains('*')) phone = null;
            if (wechat is not null && wechat.Contains('*')) wechat = null;

            // The note is empty when both values are present.
            var note = phone is null && wechat is null ? "该达人未公开联系方式"
                     : phone is null ? "只拿到微信号"
                     : wechat is null ? "只拿到手机号" : "";
            return new ArkContact(true, phone, wechat, note);
        }
        catch (Exception e)
        {
            // Any exception, such as malformed JSON or a non-string msg, ends here with its
            // message.
            return new ArkContact(false, null, null, "解析失败：" + e.Message);
        }
    }

    // 取出一个非空字符串字段，没有就 null。
    private static string? Clean(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? (string.IsNullOrWhiteSpace(v.GetString()) ? null : v.GetString()!.Trim())
            : null;
}
