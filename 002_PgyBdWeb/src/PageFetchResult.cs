/*
 * Either a response body with an empty error, or an error with an empty body.
 */
namespace PgyBd.Web;

// 页面 fetch 的结果：平台的响应，或者出错原因。
public sealed record PageFetchResult(bool Ok, string Body, string Error)
{
    public static PageFetchResult Fail(string err) => new(false, "", err);
    public static PageFetchResult Success(string body) => new(true, body, "");
}
