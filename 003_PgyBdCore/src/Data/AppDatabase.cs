using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace PgyBd.Core.Data;

/// <summary>SQLite 打开 + schema 初始化。</summary>
public sealed class AppDatabase
{
    public string Path { get; }
    public string ConnectionString { get; }

    public AppDatabase(string dbPath)
    {
        Path = dbPath;
        var dir = System.IO.Path.GetDirectoryName(dbPath);
        // A bare file name has no directory part, so GetDirectoryName gives an empty string,
        // nothing is created, and the file is resolved against the working directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // ReadWriteCreate makes SQLite create the file on first open; Cache=Shared puts this
        // process's connections to the file in shared-cache mode.
        ConnectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
        }.ToString();
    }

    /// <summary>
    /// Each call returns a new, already opened connection that the caller owns and must dispose.
    /// </summary>
    public SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // foreign_keys and busy_timeout hold only for this connection, so they are set on every
        // open, while WAL mode is stored in the file once set; busy_timeout makes a locked
        // database wait up to 5000 ms before an operation fails.
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    public void EnsureCreated()
    {
        using var c = OpenConnection();
        Exec(c, """
            CREATE TABLE IF NOT EXISTS talents (
              id            INTEGER PRIMARY KEY AUTOINCREMENT,
              host_id       TEXT NOT NULL UNIQUE,      -- 平台达人ID(24位hex)，唯一键；绝不用昵称/联系方式去重
              nickname      TEXT NOT NULL DEFAULT '',
              red_id        TEXT,
              avatar        TEXT,
              gender        TEXT,
              fans          INTEGER,
              city          TEXT,
              province      TEXT,
              sale_amount_avg   INTEGER,               -- 类目场均销售额【元·数值】，采集门槛用它
              sale_amount_tier  TEXT,                  -- 场均销售额【分档文案】，仅展示，口径与上面不同
              customer_unit_price TEXT,
              recent_live_count INTEGER,
              note_read_median  INTEGER,
              ranking       INTEGER,
              ranking_times INTEGER,
              categories    TEXT,
              persona       TEXT,
              invitation_id INTEGER,                   -- v2 邀约用；v1 只记录不写入
              uninvitable_reason TEXT,
              source        TEXT,
              collected_at  TEXT NOT NULL,             -- 采集时刻(UTC)，推送时作 srcAt，绝不用推送时刻顶替
              contact_at    TEXT,
              contact_note  TEXT,
              extra_json    TEXT,
              created_at    TEXT NOT NULL,
              updated_at    TEXT NOT NULL
            );
            """);

        // One row per host_id; no REFERENCES clause is declared, so foreign_keys=ON does not tie
        // these rows to talents.
        Exec(c, """
            CREATE TABLE IF NOT EXISTS talent_contacts (
              host_id     TEXT PRIMARY KEY,
              phone       TEXT,
              wechat      TEXT,
              revealed_at TEXT NOT NULL
            );
            """);

        Exec(c, """
            CREATE TABLE IF NOT EXISTS op_logs (
              id         INTEGER PRIMARY KEY AUTOINCREMENT,
              category   TEXT NOT NULL,
              level      INTEGER NOT NULL DEFAULT 0,
              target     TEXT,
              message    TEXT NOT NULL,
              created_at TEXT NOT NULL
            );
            """);

        Exec(c, """
            CREATE TABLE IF NOT EXISTS settings (
              key   TEXT PRIMARY KEY,
              value TEXT
            );
            """);

        Exec(c, """
            CREATE TABLE IF NOT EXISTS sync_queue (
              id         INTEGER PRIMARY KEY AUTOINCREMENT,
              host_id    TEXT NOT NULL,
              payload    TEXT NOT NULL,
              tries      INTEGER NOT NULL DEFAULT 0,
              last_err   TEXT,
              created_at TEXT NOT NULL
            );
            """);

        // v1.1 增订列（幂等；老库升级走 ALTER ADD，缺列由 EnsureColumn 补齐）
        EnsureColumn(c, "talents", "live_viewer_num", "INTEGER");
        // These columns are absent from the CREATE TABLE above, so even a fresh database gets them
        // here through ALTER TABLE.
        EnsureColumn(c, "talents", "avg_live_viewer", "INTEGER");
        EnsureColumn(c, "talents", "max_online", "INTEGER");
        EnsureColumn(c, "talents", "active_fans_rate", "REAL");
        EnsureColumn(c, "talents", "note_engage_median", "INTEGER");
        EnsureColumn(c, "talents", "grade", "INTEGER");
        EnsureColumn(c, "talents", "content_tags", "TEXT");
        EnsureColumn(c, "talents", "brand_gmv_tier", "TEXT");
        EnsureColumn(c, "talents", "max_live_income_tier", "TEXT");
        EnsureColumn(c, "talents", "live_plan_title", "TEXT");
        EnsureColumn(c, "talents", "live_plan_at", "TEXT");
        EnsureColumn(c, "talents", "live_plan_reserve", "TEXT");

        // Indexes are created last, once every table they cover exists.
        Exec(c, "CREATE INDEX IF NOT EXISTS ix_talents_collected ON talents(collected_at);");
        Exec(c, "CREATE INDEX IF NOT EXISTS ix_talents_sale      ON talents(sale_amount_avg);");
        Exec(c, "CREATE INDEX IF NOT EXISTS ix_talents_nick      ON talents(nickname);");
        Exec(c, "CREATE INDEX IF NOT EXISTS ix_oplogs_created    ON op_logs(created_at);");
        Exec(c, "CREATE INDEX IF NOT EXISTS ix_syncq_tries       ON sync_queue(tries, id);");
    }

    private static void Exec(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Wraps a name in double quotes and doubles any quote inside it, e.g. my"col becomes
    /// "my""col"; null becomes "".
    /// </summary>
    private static string QuoteIdent(string name) => "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>缺列就补（幂等）。表名/列名按 SQL 标识符转义；类型声明只接受字母、数字、下划线、空格、括号与逗号。</summary>
    public static void EnsureColumn(SqliteConnection conn, string table, string column, string typeDecl)
    {
        // The type text goes into the ALTER unquoted, so only the whitelisted characters are let
        // through; an empty or null declaration still passes and adds a column with no declared
        // type.
        if (!Regex.IsMatch(typeDecl ?? "", @"^[A-Za-z0-9_ (),]*$"))
            throw new ArgumentException("非法的列类型声明", nameof(typeDecl));
        // The reader is scoped to this block, so it is closed before the ALTER runs on the same
        // connection.
        using (var pragma = conn.CreateCommand())
        {
            pragma.CommandText = $"PRAGMA table_info({QuoteIdent(table)});";
            using var r = pragma.ExecuteReader();
            while (r.Read())
            {
                // Field 1 of a table_info row is the column name; the match ignores case, like
                // SQLite identifiers, so an existing LIVE_VIEWER_NUM counts as present and nothing
                // is altered.
                if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return;
            }
        }
        using var alter = conn.CreateCommand();
        alter.CommandText = $"ALTER TABLE {QuoteIdent(table)} ADD COLUMN {QuoteIdent(column)} {typeDecl};";
        alter.ExecuteNonQuery();
    }
}
