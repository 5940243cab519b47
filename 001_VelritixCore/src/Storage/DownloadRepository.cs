/*
 * Stores download records in a SQLite table and application settings in a JSON file. Each instance
 * operation takes a per-instance lock, opens a fresh connection, runs one statement and disposes
 * the connection, so calls on one repository object run one at a time. A record is written whole
 * through an insert-or-update keyed on id, with its segment list stored as a JSON array. When
 * records are read back, any that were in an active state come back as Paused. Loading and saving
 * settings are static, use AppPaths.SettingsPath, and swallow every error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Velritix.Core.Models;

namespace Velritix.Core.Storage
{
    /// <summary>
    /// SQLite-backed persistence for downloads and settings.
    /// WAL journal mode makes concurrent reads fast and crash-safe.
    /// </summary>
    public sealed class DownloadRepository
    {
        /// <summary>
        /// Built once in the constructor and reused by every Open call.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Serializes this instance's database work; two repository instances do not share this
        /// lock.
        /// </summary>
        private readonly object _dbLock = new();

        /// <summary>
        /// When dbPath is null, AppPaths.DatabasePath is used. The folder is created first because
        /// ReadWriteCreate creates the file but not missing folders, so dbPath must include a
        /// directory part.
        /// </summary>
        public DownloadRepository(string? dbPath = null)
        {
            string database = dbPath ?? AppPaths.DatabasePath;
            Directory.CreateDirectory(Path.GetDirectoryName(database)!);
            // Shared cache mode lets the connections opened in this process share one SQLite page
            // cache.
            _connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = database,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared
            }.ToString();
            // The schema is created here so every later method can assume the table exists.
            InitializeSchema();
        }

        private SqliteConnection Open()
        {
            var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var pragma = conn.CreateCommand();
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
            pragma.ExecuteNonQuery();
            return conn;
        }

        private void InitializeSchema()
        {
            lock (_dbLock)
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                // IF NOT EXISTS makes this a no-op on an existing database, so editing this column
                // list does not change a table that already exists. The defaults for media_quality
                // and queue_name match the fallbacks that Upsert uses.
                cmd.CommandText =
@"CREATE TABLE IF NOT EXISTS downloads (
    id TEXT PRIMARY KEY,
    url TEXT NOT NULL,
    file_name TEXT NOT NULL,
    save_dir TEXT NOT NULL,
    final_path TEXT NOT NULL,
    category INTEGER NOT NULL,
    engine_type INTEGER NOT NULL,
    status INTEGER NOT NULL,
    status_detail TEXT NOT NULL DEFAULT '',
    total_bytes INTEGER NOT NULL DEFAULT 0,
    downloaded_bytes INTEGER NOT NULL DEFAULT 0,
    progress_pct REAL NOT NULL DEFAULT 0,
    segment_count INTEGER NOT NULL DEFAULT 8,
    supports_range INTEGER NOT NULL DEFAULT 0,
    etag TEXT NOT NULL DEFAULT '',
    last_modified TEXT NOT NULL DEFAULT '',
    media_quality TEXT NOT NULL DEFAULT 'best',
    queue_name TEXT NOT NULL DEFAULT 'Ana Kuyruk',
    expected_sha256 TEXT NOT NULL DEFAULT '',
    computed_sha256 TEXT NOT NULL DEFAULT '',
    post_note TEXT NOT NULL DEFAULT '',
    cookies TEXT NOT NULL DEFAULT '',
    referer TEXT NOT NULL DEFAULT '',
    user_agent TEXT NOT NULL DEFAULT '',
    error_msg TEXT NOT NULL DEFAULT '',
    created_at TEXT NOT NULL,
    completed_at TEXT,
    segments_json TEXT NOT NULL DEFAULT '[]'
);";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns records newest first. Upsert writes created_at in round-trip "O" text, which
        /// sorts by time when the values share an offset.
        /// </summary>
        public List<DownloadItem> LoadAll()
        {
            lock (_dbLock)
            {
                var items = new List<DownloadItem>();
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT * FROM downloads ORDER BY created_at DESC;";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var status = (DownloadStatus)reader.GetInt32(reader.GetOrdinal("status"));
                    // Any record saved while active is loaded as Paused, so nothing starts out in
                    // an active state. The stored row keeps its old status until the next Upsert.
                    if (status is DownloadStatus.Downloading or DownloadStatus.Pending or DownloadStatus.Probing or DownloadStatus.Queued or DownloadStatus.PostProcessing)
                        status = DownloadStatus.Paused;

                    string segments = reader.GetString(reader.GetOrdinal("segments_json"));
                    List<SegmentState>? segs = null;
                    // Malformed segment JSON leaves segs null, and the item then gets an empty
                    // list.
                    try { segs = JsonSerializer.Deserialize<List<SegmentState>>(segments); } catch { }

                    int completedOrdinal = reader.GetOrdinal("completed_at");
                    // A NULL or unparsable completed_at becomes null rather than throwing.
                    DateTime? completed = reader.IsDBNull(completedOrdinal) || !DateTime.TryParse(reader.GetString(completedOrdinal), out var dtc)
                        ? null : dtc;

                    items.Add(new DownloadItem
                    {
                        Id = reader.GetString(reader.GetOrdinal("id")),
                        Url = reader.GetString(reader.GetOrdinal("url")),
                        FileName = reader.GetString(reader.GetOrdinal("file_name")),
                        SaveDirectory = reader.GetString(reader.GetOrdinal("save_dir")),
                        FinalFilePath = reader.GetString(reader.GetOrdinal("final_path")),
                        Category = (DownloadCategory)reader.GetInt32(reader.GetOrdinal("category")),
                        EngineType = (DownloadEngineType)reader.GetInt32(reader.GetOrdinal("engine_type")),
                        Status = status,
                        StatusDetail = reader.GetString(reader.GetOrdinal("status_detail")),
                        TotalBytes = reader.GetInt64(reader.GetOrdinal("total_bytes")),
                        DownloadedBytes = reader.GetInt64(reader.GetOrdinal("downloaded_bytes")),
                        ProgressPercent = reader.GetDouble(reader.GetOrdinal("progress_pct")),
                        SegmentCount = reader.GetInt32(reader.GetOrdinal("segment_count")),
                        SupportsRange = reader.GetInt32(reader.GetOrdinal("supports_range")) == 1,
                        ETag = reader.GetString(reader.GetOrdinal("etag")),
                        LastModified = reader.GetString(reader.GetOrdinal("last_modified")),
                        MediaQuality = reader.GetString(reader.GetOrdinal("media_quality")),
                        QueueName = reader.GetString(reader.GetOrdinal("queue_name")),
                        ExpectedSha256 = reader.GetString(reader.GetOrdinal("expected_sha256")),
                        ComputedSha256 = reader.GetString(reader.GetOrdinal("computed_sha256")),
                        PostProcessNote = reader.GetString(reader.GetOrdinal("post_note")),
                        Cookies = reader.GetString(reader.GetOrdinal("cookies")),
                        Referer = reader.GetString(reader.GetOrdinal("referer")),
                        UserAgent = reader.GetString(reader.GetOrdinal("user_agent")),
                        ErrorMessage = reader.GetString(reader.GetOrdinal("error_msg")),
                        CreatedAt = DateTime.TryParse(reader.GetString(reader.GetOrdinal("created_at")), out var dt) ? dt : DateTime.Now,
                        CompletedAt = completed,
                        Segments = segs ?? new List<SegmentState>()
                    });
                }
                return items;
            }
        }

        /// <summary>
        /// Inserts a new row or overwrites every column of an existing one, except created_at,
        /// which is absent from the update list and so keeps its first stored value.
        /// </summary>
        public void Upsert(DownloadItem item)
        {
            lock (_dbLock)
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText =
@"INSERT INTO downloads (
    id, url, file_name, save_dir, final_path, category, engine_type, status, status_detail,
    total_bytes, downloaded_bytes, progress_pct, segment_count, supports_range, etag, last_modified,
    media_quality, queue_name, expected_sha256, computed_sha256, post_note, cookies, referer,
    user_agent, error_msg, created_at, completed_at, segments_json
) VALUES (
    $id, $url, $file_name, $save_dir, $final_path, $category, $engine_type, $status, $status_detail,
    $total_bytes, $downloaded_bytes, $progress_pct, $segment_count, $supports_range, $etag, $last_modified,
    $media_quality, $queue_name, $expected_sha256, $computed_sha256, $post_note, $cookies, $referer,
    $user_agent, $error_msg, $created_at, $completed_at, $segments_json
)
ON CONFLICT(id) DO UPDATE SET
    url=excluded.url,
    file_name=excluded.file_name,
    save_dir=excluded.save_dir,
    final_path=excluded.final_path,
    category=excluded.category,
    engine_type=excluded.engine_type,
    status=excluded.status,
    status_detail=excluded.status_detail,
    total_bytes=excluded.total_bytes,
    downloaded_bytes=excluded.downloaded_bytes,
    progress_pct=excluded.progress_pct,
    segment_count=excluded.segment_count,
    supports_range=excluded.supports_range,
    etag=excluded.etag,
    last_modified=excluded.last_modified,
    media_quality=excluded.media_quality,
    queue_name=excluded.queue_name,
    expected_sha256=excluded.expected_sha256,
    computed_sha256=excluded.computed_sha256,
    post_note=excluded.post_note,
    cookies=excluded.cookies,
    referer=excluded.referer,
    user_agent=excluded.user_agent,
    error_msg=excluded.error_msg,
    completed_at=excluded.completed_at,
    segments_json=excluded.segments_json;";

                string segmentsJson;
                // Serializing under the list's own lock keeps it consistent against other code
                // that changes Segments while holding the same lock.
                lock (item.Segments)
                {
                    segmentsJson = JsonSerializer.Serialize(item.Segments);
                }

                // Id, Url, FileName, SaveDirectory and FinalFilePath are passed without a
                // fallback, so they must be non-null for their NOT NULL columns. The other strings
                // are coalesced to the column defaults.
                cmd.Parameters.AddWithValue("$id", item.Id);
                cmd.Parameters.AddWithValue("$url", item.Url);
                cmd.Parameters.AddWithValue("$file_name", item.FileName);
                cmd.Parameters.AddWithValue("$save_dir", item.SaveDirectory);
                cmd.Parameters.AddWithValue("$final_path", item.FinalFilePath);
                cmd.Parameters.AddWithValue("$category", (int)item.Category);
                cmd.Parameters.AddWithValue("$engine_type", (int)item.EngineType);
                cmd.Parameters.AddWithValue("$status", (int)item.Status);
                cmd.Parameters.AddWithValue("$status_detail", item.StatusDetail ?? string.Empty);
                cmd.Parameters.AddWithValue("$total_bytes", item.TotalBytes);
                cmd.Parameters.AddWithValue("$downloaded_bytes", item.DownloadedBytes);
                cmd.Parameters.AddWithValue("$progress_pct", item.ProgressPercent);
                cmd.Parameters.AddWithValue("$segment_count", item.SegmentCount);
                // Stored as 1 or 0; LoadAll treats only 1 as true.
                cmd.Parameters.AddWithValue("$supports_range", item.SupportsRange ? 1 : 0);
                cmd.Parameters.AddWithValue("$etag", item.ETag ?? string.Empty);
                cmd.Parameters.AddWithValue("$last_modified", item.LastModified ?? string.Empty);
                cmd.Parameters.AddWithValue("$media_quality", item.MediaQuality ?? "best");
                cmd.Parameters.AddWithValue("$queue_name", item.QueueName ?? "Ana Kuyruk");
                cmd.Parameters.AddWithValue("$expected_sha256", item.ExpectedSha256 ?? string.Empty);
                cmd.Parameters.AddWithValue("$computed_sha256", item.ComputedSha256 ?? string.Empty);
                cmd.Parameters.AddWithValue("$post_note", item.PostProcessNote ?? string.Empty);
                cmd.Parameters.AddWithValue("$cookies", item.Cookies ?? string.Empty);
                cmd.Parameters.AddWithValue("$referer", item.Referer ?? string.Empty);
                cmd.Parameters.AddWithValue("$user_agent", item.UserAgent ?? string.Empty);
                cmd.Parameters.AddWithValue("$error_msg", item.ErrorMessage ?? string.Empty);
                // The round-trip "O" format keeps sub-second precision and offset information for
                // LoadAll to parse back.
                cmd.Parameters.AddWithValue("$created_at", item.CreatedAt.ToString("O"));
                // DBNull stores SQL NULL, which LoadAll maps back to a null CompletedAt.
                cmd.Parameters.AddWithValue("$completed_at", item.CompletedAt.HasValue ? item.CompletedAt.Value.ToString("O") : DBNull.Value);
                cmd.Parameters.AddWithValue("$segments_json", segmentsJson);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deleting an id that is not present affects no rows and raises no error.
        /// </summary>
        public void Delete(string id)
        {
            lock (_dbLock)
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM downloads WHERE id = $id;";
                cmd.Parameters.AddWithValue("$id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns fresh defaults when the file is missing, holds the JSON literal null, or fails
        /// to read or parse. A blank download folder in a loaded file is filled with the user's
        /// Downloads folder.
        /// </summary>
        public static AppSettings LoadSettings()
        {
            try
            {
                if (File.Exists(AppPaths.SettingsPath))
                {
                    var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsPath));
                    if (s is not null)
                    {
                        if (string.IsNullOrWhiteSpace(s.DefaultDownloadDirectory))
                            s.DefaultDownloadDirectory = AppPaths.DefaultUserDownloadsDirectory;
                        return s;
                    }
                }
            }
            catch { }
            return new AppSettings();
        }

        public static void SaveSettings(AppSettings settings)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.SettingsPath)!);
                // Both save and load use default naming, so property names round-trip unchanged;
                // the default matching on load is case-sensitive.
                string json = JsonSerializer.Serialize(settings, JsonOpts);
                // Any exception is swallowed, so the caller cannot tell whether the settings were
                // written.
                File.WriteAllText(AppPaths.SettingsPath, json);
            }
            catch { }
        }

        /// <summary>
        /// A single shared options instance, so the serializer reuses its cached type metadata
        /// across calls.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    }
}
