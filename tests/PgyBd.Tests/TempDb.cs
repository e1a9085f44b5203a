/*
 * Test scaffolding. Every database lives in a new temp directory of its own. The stub server
 * starts once, lazily, from the App.config URLs, and all tests share it. UiThread runs async UI
 * tests on one STA thread that carries a WinForms synchronization context and keeps pumping
 * messages. Run queues a body onto that thread, blocks the caller until the body finishes or times
 * out, and rethrows the first error with its original stack.
 */
using System.Configuration;
using PgyBd.Core.Cloud;
using PgyBd.Core.Data;
using PgyBd.StubServer;

namespace PgyBd.Tests;

/// <summary>测试用：每个测试一个临时目录里的新库。</summary>
internal static class TempDb
{
    public static string NewDir()
    {
        // The GUID in "N" form keeps directories apart between tests; nothing here deletes them.
        var dir = Path.Combine(Path.GetTempPath(), "pgybd-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static AppDatabase Create()
    {
        var db = new AppDatabase(Path.Combine(NewDir(), "t.db"));
        // Creates the schema before any store touches the file.
        db.EnsureCreated();
        return db;
    }

    /// <summary>新库 + 达人库 + 云端客户端（替身服务器已起）。</summary>
    public static (AppDatabase Db, TalentStore Store, CloudService Cloud) WithCloud()
    {
        // Reading Server forces the lazy start, so the stub is listening before the client makes
        // any call.
        _ = Stubs.Server;
        var db = Create();
        var store = new TalentStore(db);
        return (db, store, new CloudService(db, store));
    }
}

/// <summary>测试共用的替身服务器，地址取测试项目的 App.config。</summary>
internal static class Stubs
{
    /// <summary>
    /// Lazy&lt;T&gt; built from a factory alone is thread-safe by default, so parallel tests still
    /// get a single server.
    /// </summary>
    private static readonly Lazy<StubServer.StubServer> Lazy = new(() =>
        StubServer.StubServer.Start(ConfigurationManager.AppSettings["CloudUrl"], PlatformUrl));

    public static string PlatformUrl => ConfigurationManager.AppSettings["PlatformUrl"];

    public static StubServer.StubServer Server => Lazy.Value;
}

/// <summary>
/// 像程序里一样在界面线程（STA + WinForms 同步上下文）上跑异步代码，边跑边泵消息。
/// Mono 的 WinForms 同步上下文是进程级的，所以全部界面测试共用这一条线程。
/// </summary>
internal static class UiThread
{
    /// <summary>
    /// Work items are added from any test thread and run only on the UI thread.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new();

    static UiThread()
    {
        var t = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
            while (true)
            {
                // Waits at most 10 ms for work and then pumps pending messages, so an empty queue
                // never stalls the message loop for long.
                if (Work.TryTake(out var a, 10)) a();
                System.Windows.Forms.Application.DoEvents();
            }
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    /// <summary>
    /// timeoutMs defaults to two minutes and applies to the body's task, not to the wait in the
    /// queue.
    /// </summary>
    public static void Run(Func<Task> body, int timeoutMs = 120000)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                // The body starts on the UI thread, so its awaits resume there through the
                // WinForms context.
                var task = body();
                var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                // Pumps instead of blocking, because the task's continuations need this same
                // thread's message loop; calling Wait here would deadlock.
                while (!task.IsCompleted && DateTime.UtcNow < until) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(10); }
                // GetBaseException unwraps the AggregateException to the innermost error; on a
                // timeout the task is left running.
                error = task.IsCompleted ? task.Exception?.GetBaseException() : new TimeoutException("界面线程上的测试超时");
            }
            catch (Exception e) { error = e; }
            done.Set();
        });
        // The caller waits without a limit, since the timeout is enforced inside the work item.
        done.Wait();
        // ExceptionDispatchInfo rethrows with the original stack trace rather than a new one from
        // this line.
        if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }
}
