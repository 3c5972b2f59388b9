/*
 * Decides at startup whether to use PostgreSQL or SQLite and returns the result as a Choice
 * holding the provider name, a connection string and any warnings. Select settles the provider
 * name first. For PostgreSql it reads host and port from the connection string with ParseHostPort
 * and tests them with IsTcpReachable. It uses SQLite on an unreachable server only when
 * allowFallback is true. Every SQLite result goes through ResolveSqlite, which makes relative file
 * paths absolute against contentRootPath. All members are static and share no state.
 */
using System.Globalization;
using System.Net.Sockets;

namespace RenreLin.Shared.Helpers;

/// <summary>
/// Chọn DB provider theo cấu hình Server + fallback SQLite khi Development không kết nối được PostgreSQL.
/// </summary>
public static class DatabaseProviderSelector
{
    public const string PostgreSql = "PostgreSql";
    public const string Sqlite = "Sqlite";

    /// <param name="configuredProvider"><c>Database:Provider</c> từ config + env.</param>
    /// <param name="postgresConnectionString"><c>ConnectionStrings:PostgreSQL</c>.</param>
    /// <param name="sqliteConnectionString"><c>ConnectionStrings:SQLite_Location</c> hoặc <c>Sqlite_Location</c>.</param>
    /// <param name="sqliteDefaultPath">Đường dẫn file SQLite mặc định (đã chuẩn hóa).</param>
    /// <param name="allowFallback">Chỉ bật khi Development.</param>
    public static Choice Select(
        string? configuredProvider,
        string? postgresConnectionString,
        string? sqliteConnectionString,
        string sqliteDefaultPath,
        bool allowFallback,
        string contentRootPath,
        TimeSpan? probeTimeout = null)
    {
        var warnings = new List<string>();
        // An empty provider is inferred: with postgres "Host=db" it becomes PostgreSql, and with
        // both values empty it becomes Sqlite. A configured value is trimmed but keeps its case,
        // so the checks below compare it case-insensitively.
        var normalized = string.IsNullOrWhiteSpace(configuredProvider)
            ? (string.IsNullOrWhiteSpace(postgresConnectionString) ? Sqlite : PostgreSql)
            : configuredProvider.Trim();

        if (string.Equals(normalized, Sqlite, StringComparison.OrdinalIgnoreCase))
            return new Choice(Sqlite, ResolveSqlite(sqliteConnectionString, sqliteDefaultPath, contentRootPath), warnings);

        // Any other name, for example "MySql", falls back to SQLite, and the warning quotes the
        // rejected value.
        if (!string.Equals(normalized, PostgreSql, StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add($"Giá trị Database:Provider không hợp lệ ('{normalized}'). Dùng '{Sqlite}'.");
            return new Choice(Sqlite, ResolveSqlite(sqliteConnectionString, sqliteDefaultPath, contentRootPath), warnings);
        }

        if (string.IsNullOrWhiteSpace(postgresConnectionString))
        {
            warnings.Add("Database:Provider = PostgreSql nhưng thiếu ConnectionStrings:PostgreSQL. Dùng SQLite.");
            return new Choice(Sqlite, ResolveSqlite(sqliteConnectionString, sqliteDefaultPath, contentRootPath), warnings);
        }

        // The server is only probed once PostgreSql has been chosen and a connection string
        // exists.
        var (host, port) = ParseHostPort(postgresConnectionString!);
        // With no timeout given, the probe waits 3 seconds.
        if (IsTcpReachable(host, port, probeTimeout ?? TimeSpan.FromSeconds(3)))
            return new Choice(PostgreSql, postgresConnectionString!, warnings);

        if (allowFallback)
        {
            warnings.Add(
                $"Không kết nối được PostgreSQL tại {host}:{port}. " +
                $"Đã tự động chuyển sang SQLite ({sqliteDefaultPath}) cho môi trường phát triển. " +
                $"Đặt biến môi trường ConnectionStrings__PostgreSQL hoặc bật PostgreSQL rồi chạy lại nếu muốn dùng PostgreSQL.");
            return new Choice(Sqlite, ResolveSqlite(sqliteConnectionString, sqliteDefaultPath, contentRootPath), warnings);
        }

        // Without fallback, PostgreSql is still returned after a failed probe, and only the
        // warning records the unreachable host and port.
        warnings.Add($"Không kết nối được PostgreSQL tại {host}:{port}. Sẽ khởi động với PostgreSQL và báo lỗi rõ ràng.");
        return new Choice(PostgreSql, postgresConnectionString!, warnings);
    }

    public static string ResolveSqlite(string? sqliteConnectionString, string sqliteDefaultPath, string contentRootPath)
    {
        if (string.IsNullOrWhiteSpace(sqliteConnectionString))
            return $"Data Source={sqliteDefaultPath}";

        var trimmed = sqliteConnectionString.Trim();
        // Strings that do not start with "Data Source=", such as "Filename=x.db", are returned
        // unchanged.
        if (!trimmed.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase))
            return trimmed;

        var source = trimmed["Data Source=".Length..].Trim().Trim('"');
        // Empty, ":memory:" and already-rooted paths are left as written.
        if (source.Length == 0 || source == ":memory:" || Path.IsPathRooted(source))
            return trimmed;

        try
        {
            // Example: with contentRootPath "/app" and source "data/app.db", the result is "Data
            // Source=/app/data/app.db". Surrounding quotes were removed above.
            var full = Path.GetFullPath(Path.Combine(contentRootPath, source));
            return $"Data Source={full}";
        }
        catch
        {
            // If combining or resolving the path throws, the default path is used instead.
            return $"Data Source={sqliteDefaultPath}";
        }
    }

    public static (string Host, int Port) ParseHostPort(string connectionString, string defaultHost = "localhost", int defaultPort = 5432)
    {
        var host = defaultHost;
        var port = defaultPort;

        // Example: "Host=db;Port=6543" gives ("db", 6543). A later matching key overwrites an
        // earlier one, and an unparsable port keeps the default.
        foreach (var part in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            // Parts with no '=' or with '=' first have no key and are skipped.
            if (eq <= 0) continue;
            var key = part[..eq].Trim();
            var value = part[(eq + 1)..].Trim().Trim('"');
            if (value.Length == 0) continue;

            if (key.Equals("Host", StringComparison.OrdinalIgnoreCase)
                || key.Equals("Server", StringComparison.OrdinalIgnoreCase)
                || key.Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                host = value;
            else if (key.Equals("Port", StringComparison.OrdinalIgnoreCase) &&
                     int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedPort))
                port = parsedPort;
        }

        return (host, port);
    }

    public static bool IsTcpReachable(string host, int port, TimeSpan timeout)
    {
        try
        {
            using var client = new TcpClient();
            var connect = client.ConnectAsync(host, port);
            // A timeout returns false without waiting for the pending connect. A refused or failed
            // connect throws from Wait and is caught below as false.
            if (!connect.Wait(timeout))
                return false;
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    public sealed record Choice(string Provider, string ConnectionString, IReadOnlyList<string> Warnings);
}
