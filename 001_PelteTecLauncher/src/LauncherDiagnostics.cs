/*
 * Appends one JSON object per line to a log file for the current UTC day, inside a configurable
 * directory. Info and Error both funnel into Write, which records time, level, event name, phase
 * and error code. A lock guards the current file path and each append, so a directory switch
 * cannot race a write and concurrent lines do not interleave.
 */
using System.IO;
using System.Text.Json;

namespace PelteTec.Launcher;

public sealed class LauncherDiagnostics
{
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Holds the full file path, and the date in the name is fixed when the path is resolved. A
    /// session that runs past midnight UTC keeps writing to the earlier day's file until
    /// UseDirectory is called again.
    /// </summary>
    private string _logFilePath;
    private readonly object _sync = new();

    public LauncherDiagnostics(string logDirectory)
    {
        if (string.IsNullOrWhiteSpace(logDirectory))
        {
            throw new ArgumentException("Log directory required.");
        }

        // A blank directory throws ArgumentException here; errors from creating the directory also
        // propagate from the constructor.
        _logFilePath = ResolveLogFilePath(logDirectory);
    }

    /// <summary>
    /// The file path is always absolute, so the directory name is never null.
    /// </summary>
    public string LogDirectory => Path.GetDirectoryName(_logFilePath)!;

    public void UseDirectory(string logDirectory)
    {
        if (string.IsNullOrWhiteSpace(logDirectory))
        {
            throw new ArgumentException("Log directory required.");
        }

        lock (_sync)
        {
            _logFilePath = ResolveLogFilePath(logDirectory);
        }
    }

    private static string ResolveLogFilePath(string logDirectory)
    {
        var directory = Path.GetFullPath(logDirectory);
        // Creating the directory up front means later appends do not fail for lack of a folder.
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, $"launcher-{DateTime.UtcNow:yyyyMMdd}.jsonl");
    }

    public void Info(string eventName, LauncherLogPhase? phase = null, LauncherErrorCode? errorCode = null)
    {
        Write("info", eventName, phase, errorCode);
    }

    public void Error(string eventName, LauncherErrorCode errorCode, LauncherLogPhase? phase = null)
    {
        Write("error", eventName, phase, errorCode);
    }

    private void Write(string level, string eventName, LauncherLogPhase? phase, LauncherErrorCode? errorCode)
    {
        // The anonymous property names are already camelCase. A missing phase or error code is
        // written as JSON null rather than omitted.
        var entry = new
        {
            timestampUtc = DateTimeOffset.UtcNow,
            level,
            eventName,
            phase = phase?.ToString(),
            errorCode = errorCode?.ToString()
        };

        // Serialization happens outside the lock, so only the path read and the file append are
        // serialized between threads.
        var line = JsonSerializer.Serialize(entry, _json);
        lock (_sync)
        {
            try
            {
                File.AppendAllText(_logFilePath, line + Environment.NewLine);
            }
            catch
            {
                // Never let diagnostics break the UI flow.
            }
        }
    }
}
