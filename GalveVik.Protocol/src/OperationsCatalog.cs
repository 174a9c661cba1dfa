using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalveVik.Protocol;

/// <summary>
/// Centralised, append-only logger for interesting operations in the
/// process lifecycle.
///
/// Design goals
/// ------------
///  * Always on. No "verbose" toggle — the cost is one file append per
///    event.
///  * Best-effort. Every write is wrapped in try/catch; a logging failure
///    never crashes a user-visible operation. If the directory can't be
///    created, the file is unwritable, or the disk is full, the event is
///    silently dropped.
///  * Bounded. One rolling file at <see cref="FilePath"/>. After 5 MB it
///    rotates to .1, .2, …, .5.
///  * Actionable. One JSON object per line, so a quick grep or JSON tool
///    can pull, e.g., "every fail in the last hour".
///
/// Schema
/// ------
///   {"ts":"2026-…Z",                  // ISO-8601 UTC
///    "pid":1234,                       // OS process id
///    "category":"lifecycle",           // see Categories
///    "op":"host.launch",               // event name, namespace.action
///    "status":"start|end|ok|fail|warn",
///    "durMs":1234,                     // optional, only when meaningful
///    "details":{ … }}                  // optional free-form key/value bag
/// </summary>
public static class OperationsCatalog
{
    /// <summary>Where the catalog writes on this process. Read on every
    /// event, so changing it redirects subsequent events.</summary>
    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalveVik", "operations.log");

    /// <summary>5 MB per log file before rotation.</summary>
    public const long MaxBytes = 5L * 1024 * 1024;

    /// <summary>How many rotated generations to keep.</summary>
    public const int Generations = 5;

    /// <summary>Flat JSON-friendly POCO for one event line. The
    /// JsonIgnoreCondition.WhenWritingNull keeps the file compact whenever
    /// callers don't supply a duration or details bag.
    /// </summary>
    public sealed class Event
    {
        [JsonPropertyName("ts")] public string Timestamp { get; set; } = "";
        [JsonPropertyName("pid")] public int ProcessId { get; set; }
        [JsonPropertyName("category")] public string Category { get; set; } = "";
        [JsonPropertyName("op")] public string Operation { get; set; } = "";
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("durMs")] public double? DurationMs { get; set; }
        [JsonPropertyName("details")] public Dictionary<string, object?>? Details { get; set; }
    }

    /// <summary>Category constants — kept here so every caller
    /// references the same string.</summary>
    public static class Categories
    {
        public const string Lifecycle = "lifecycle";
        public const string Network = "network";
        public const string Display = "display";
        public const string Encoder = "encoder";
        public const string Capture = "capture";
        public const string Prefs = "prefs";
        public const string Optimizer = "optimizer";
        public const string Probe = "probe";
        public const string Error = "error";
        public const string File = "file";
    }

    /// <summary>Standard status words. Centralised so log files are
    /// grep-able by exact match instead of substring fuzz.</summary>
    public static class Statuses
    {
        public const string Ok = "ok";
        public const string Warn = "warn";
        public const string Fail = "fail";
        public const string Start = "start";
        public const string End = "end";
    }

    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// One event. The typed helpers below (<see cref="Ok"/>,
    /// <see cref="Fail"/>) cover the common statuses; the raw <c>Log</c>
    /// signature exists for ones that need a custom status word.
    /// </summary>
    public static void Log(
        string category,
        string operation,
        string status,
        IDictionary<string, object?>? details = null,
        double? durationMs = null)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // Rotation runs before the append, so the event that crosses 5 MB still lands in the
            // old file. The next event after that starts a fresh one.
            RotateIfNeeded();

            var evt = new Event
            {
                Timestamp = DateTime.UtcNow.ToString("o"),
                ProcessId = Environment.ProcessId,
                Category = category,
                Operation = operation,
                Status = status,
                DurationMs = durationMs,
                Details = details is null ? null : new Dictionary<string, object?>(details),
            };
            // JsonSerializer.SerializeToUtf8Bytes avoids the string alloc +
            // re-encode a StreamWriter would otherwise do.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(evt, Json);
            // Opening per event with FileShare.Read lets readers tail the file while it is being
            // written. Concurrent writers from other processes are not coordinated here.
            using var fs = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
            fs.Write(bytes, 0, bytes.Length);
            fs.WriteByte((byte)'\n');
        }
        catch
        {
            // Last-resort fail-safe: a logging failure must not mask the
            // user's actual error or crash the calling operation.
        }
    }

    /// <summary>Convenience: <see cref="Statuses.Ok"/>.</summary>
    public static void Ok(string category, string operation, IDictionary<string, object?>? details = null, double? durMs = null)
        => Log(category, operation, Statuses.Ok, details, durMs);

    /// <summary>Convenience: <see cref="Statuses.Fail"/> with the
    /// exception type and message merged into the details bag.</summary>
    public static void Fail(string category, string operation, Exception? ex = null, IDictionary<string, object?>? extraDetails = null)
    {
        var d = new Dictionary<string, object?>();
        // Exception fields are written after the extra details, so they overwrite any caller keys
        // named exceptionType or exceptionMessage.
        if (extraDetails is not null) foreach (var kv in extraDetails) d[kv.Key] = kv.Value;
        if (ex is not null)
        {
            d["exceptionType"] = ex.GetType().FullName;
            d["exceptionMessage"] = ex.Message;
        }
        Log(category, operation, Statuses.Fail, d);
    }

    /// <summary>
    /// Run a delegate and emit one ok event with the wall-clock duration.
    /// On exception, emits a fail event (with duration and exception
    /// details) instead, then rethrows so callers' normal exception
    /// handling still runs.
    /// </summary>
    public static T Timed<T>(string category, string operation, Func<T> action, IDictionary<string, object?>? details = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var r = action();
            sw.Stop();
            Log(category, operation, Statuses.Ok, details, sw.Elapsed.TotalMilliseconds);
            return r;
        }
        catch (Exception ex)
        {
            sw.Stop();
            // The caller's details are copied before the exception fields are added, so the
            // caller's dictionary is never mutated.
            var d = details is null ? new Dictionary<string, object?>() : new Dictionary<string, object?>(details);
            d["exceptionType"] = ex.GetType().FullName;
            d["exceptionMessage"] = ex.Message;
            Log(category, operation, Statuses.Fail, d, sw.Elapsed.TotalMilliseconds);
            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    /// <summary>Inspect current size; if it reaches <see cref="MaxBytes"/>,
    /// shift each existing .N to .(N+1) and rename the live file to .1.
    /// The next write then opens a fresh live file. Best-effort; an
    /// exception here just means we keep appending to the oversized file
    /// for one more cycle.</summary>
    private static void RotateIfNeeded()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var fi = new FileInfo(FilePath);
            if (fi.Length < MaxBytes) return;

            // The loop runs from oldest to newest so no generation is overwritten before it has
            // moved. With Generations = 5, .5 is deleted, .4 becomes .5, and so on, until the live
            // file becomes .1.
            for (int i = Generations; i >= 1; i--)
            {
                var src = i == 1 ? FilePath : $"{FilePath}.{i - 1}";
                var dst = $"{FilePath}.{i}";
                if (File.Exists(dst)) File.Delete(dst);
                if (File.Exists(src)) File.Move(src, dst);
            }
        }
        catch
        {
            // Caller logs anyway, so this bails the rotation attempt
            // without losing the event itself.
        }
    }
}
