using System.Configuration;
using PgyBd.Core.Data;
using PgyBd.StubServer;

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

/// <summary>测试共用的替身服务器，地址取测试项目的 App.config。</summary>
internal static class Stubs
{
    private static readonly Lazy<StubServer.StubServer> Lazy = new(() =>
        StubServer.StubServer.Start(ConfigurationManager.AppSettings["CloudUrl"]));

    public static StubServer.StubServer Server => Lazy.Value;
}
