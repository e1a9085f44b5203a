using PgyBd.Core.Data;

namespace PgyBd.Tests;

/// <summary>测试用：每个测试一个临时目录里的新库。</summary>
internal static class TempDb
{
    public static string NewDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pgybd-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static AppDatabase Create()
    {
        var db = new AppDatabase(Path.Combine(NewDir(), "t.db"));
        db.EnsureCreated();
        return db;
    }
}
