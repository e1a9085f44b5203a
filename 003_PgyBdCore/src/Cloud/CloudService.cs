using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PgyBd.Core.Data;
using PgyBd.Core.Domain;
using static PgyBd.Core.Data.TalentStore;

namespace PgyBd.Core.Cloud;

/// <summary>授权查询结果：Ok 为 false 时 Message 说明原因。</summary>
public sealed record LicenseInfo(bool Ok, int DaysLeft, string Message);

/// <summary>
/// 团队云端：登录、授权、把达人库推上云。地址取 App.config 的 CloudUrl；
/// 会话（token、账号）存 settings 表，待推送的达人排在 sync_queue 表。
/// </summary>
public sealed class CloudService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions PayloadOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All),
    };
    private const int PushBatch = 200;

    private readonly AppDatabase _db;
    private readonly TalentStore _talents;
    private readonly string _baseUrl;

    public CloudService(AppDatabase db, TalentStore talents)
    {
        _db = db;
        _talents = talents;
        _baseUrl = (ConfigurationManager.AppSettings["CloudUrl"] ?? "").TrimEnd('/') + "/";
    }

    public bool HasSession => !string.IsNullOrEmpty(GetSetting("cloud_token"));
    public string? Account => GetSetting("cloud_account");

    /// <summary>账号密码登录；成功则把会话存进 settings 表。</summary>
    public async Task<(bool Ok, string Message)> LoginAsync(string account, string password)
    {
        try
        {
            var (status, root) = await SendAsync(HttpMethod.Post, "api/login", JsonSerializer.Serialize(new { account, password }), false);
            var token = root?["token"]?.GetValue<string>();
            if (status != 200 || string.IsNullOrEmpty(token)) return (false, Msg(root, "登录失败"));
            SetSetting("cloud_token", token);
            SetSetting("cloud_account", account);
            return (true, "");
        }
        catch (Exception e) { return (false, "连不上云端：" + e.Message); }
    }

    public void Logout()
    {
        SetSetting("cloud_token", null);
        SetSetting("cloud_account", null);
    }

    /// <summary>向云端查授权；任何失败或拒绝都算未授权。</summary>
    public async Task<LicenseInfo> RefreshLicenseAsync()
    {
        if (!HasSession) return new LicenseInfo(false, 0, "未登录");
        try
        {
            var (status, root) = await SendAsync(HttpMethod.Get, "api/license", null, true);
            if (status == 200 && root?["ok"]?.GetValue<bool>() == true)
                return new LicenseInfo(true, root["daysLeft"]?.GetValue<int>() ?? 0, "");
            return new LicenseInfo(false, 0, Msg(root, "授权被拒绝"));
        }
        catch (Exception e) { return new LicenseInfo(false, 0, "授权查询失败：" + e.Message); }
    }

    /// <summary>每位达人一行入推送队列。</summary>
    public void EnqueueTalents(IEnumerable<PgyTalent> list) => Enqueue(list.Select(t => (t, Payload(t))));

    /// <summary>按 host_id 取库里的达人，连同已存的手机 / 微信入队。</summary>
    public void EnqueueWithContact(string hostId)
    {
        var t = _talents.Get(hostId);
        if (t == null) return;
        var p = Payload(t);
        var c = _talents.GetContact(hostId);
        p["phone"] = c?.Phone;
        p["wechat"] = c?.Wechat;
        Enqueue(new[] { (t, p) });
    }

    /// <summary>推一批队列：云端收下的删掉；失败则 tries+1 并记 last_err，不丢数据。返回推成功的条数。</summary>
    public async Task<int> PushOnceAsync()
    {
        if (!HasSession) return 0;
        var ids = new List<long>();
        var payloads = new List<string>();
        using (var c = _db.OpenConnection())
        using (var cmd = Cmd(c, null, "SELECT id, payload FROM sync_queue ORDER BY tries, id LIMIT @n", ("@n", PushBatch)))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) { ids.Add(r.GetInt64(0)); payloads.Add(r.GetString(1)); }
        if (ids.Count == 0) return 0;

        string? err;
        try
        {
            var (status, root) = await SendAsync(HttpMethod.Post, "api/sync", "{\"talents\":[" + string.Join(",", payloads) + "]}", true);
            err = status == 200 ? null : Msg(root, "HTTP " + status);
        }
        catch (Exception e) { err = e.Message; }

        using (var c = _db.OpenConnection())
        using (var tx = c.BeginTransaction())
        {
            foreach (var id in ids)
                Exec(c, tx, err == null ? "DELETE FROM sync_queue WHERE id = @id"
                                        : "UPDATE sync_queue SET tries = tries + 1, last_err = @e WHERE id = @id", ("@id", id), ("@e", err));
            tx.Commit();
        }
        return err == null ? ids.Count : 0;
    }

    // 推送载荷：达人全部字段(camelCase) + srcAt = 采集时刻（绝不用推送时刻）
    private static JsonObject Payload(PgyTalent t)
    {
        var o = JsonSerializer.SerializeToNode(t, PayloadOpts)!.AsObject();
        o["srcAt"] = Iso(t.CollectedAt);
        return o;
    }

    private void Enqueue(IEnumerable<(PgyTalent T, JsonObject Payload)> rows)
    {
        using var c = _db.OpenConnection();
        using var tx = c.BeginTransaction();
        foreach (var (t, p) in rows)
            Exec(c, tx, "INSERT INTO sync_queue (host_id, payload, created_at) VALUES (@h, @p, @at)",
                ("@h", t.HostId), ("@p", p.ToJsonString(PayloadOpts)), ("@at", Iso(DateTime.UtcNow)));
        tx.Commit();
    }

    private async Task<(int Status, JsonNode? Root)> SendAsync(HttpMethod method, string path, string? json, bool auth)
    {
        using var req = new HttpRequestMessage(method, _baseUrl + path);
        if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        if (auth) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetSetting("cloud_token"));
        using var resp = await Http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        JsonNode? root = null;
        try { root = JsonNode.Parse(text); } catch { }
        return ((int)resp.StatusCode, root);
    }

    private static string Msg(JsonNode? root, string fallback)
    {
        try { return root?["msg"]?.GetValue<string>() is { Length: > 0 } m ? m : fallback; }
        catch { return fallback; }
    }

    private string? GetSetting(string key)
    {
        using var c = _db.OpenConnection();
        using var cmd = Cmd(c, null, "SELECT value FROM settings WHERE key = @k", ("@k", key));
        return cmd.ExecuteScalar() as string;
    }

    private void SetSetting(string key, string? value)
    {
        using var c = _db.OpenConnection();
        Exec(c, null, "INSERT INTO settings (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("@k", key), ("@v", value));
    }
}
