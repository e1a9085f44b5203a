using PgyBd.Core.Domain;
using static PgyBd.Core.Data.TalentStore;

namespace PgyBd.Core.Data;

/// <summary>操作日志：每个动作记一行，界面按新到旧查看。</summary>
public sealed class OpLogStore
{
    private readonly AppDatabase _db;

    public OpLogStore(AppDatabase db) => _db = db;

    public void Add(string category, string message, OpLevel level = OpLevel.Info, string? target = null)
    {
        using var c = _db.OpenConnection();
        Exec(c, null, "INSERT INTO op_logs (category, level, target, message, created_at) VALUES (@c, @l, @t, @m, @at)",
            ("@c", category), ("@l", (int)level), ("@t", target), ("@m", message), ("@at", Iso(DateTime.UtcNow)));
    }

    /// <summary>最近 n 条，新的在前。</summary>
    public List<OpLog> Recent(int n)
    {
        using var c = _db.OpenConnection();
        using var cmd = Cmd(c, null, "SELECT id, category, level, target, message, created_at FROM op_logs ORDER BY id DESC LIMIT @n", ("@n", n));
        using var r = cmd.ExecuteReader();
        var list = new List<OpLog>();
        while (r.Read())
            list.Add(new OpLog
            {
                Id = r.GetInt64(0), Category = r.GetString(1), Level = (OpLevel)r.GetInt32(2),
                Target = r.IsDBNull(3) ? null : r.GetString(3), Message = r.GetString(4),
                CreatedAt = ParseIso(r.GetString(5)) ?? default,
            });
        return list;
    }

    public void Clear()
    {
        using var c = _db.OpenConnection();
        Exec(c, null, "DELETE FROM op_logs");
    }
}
