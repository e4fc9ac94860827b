/*
 * Appends timestamped UTF-8 entries to a log file under local application data. StartSession fixes
 * one timestamped path for the session and writes a header line with the OS and runtime versions.
 * Write and Info both pass through WriteText, which appends under a shared lock and swallows any
 * I/O failure. Before StartSession runs, CurrentLogPath builds a new path on each access without
 * storing it.
 */
using System.IO;
using System.Text;

namespace AlraTia.App.Services;

public static class AppLog
{
    /// <summary>
    /// Serializes appends from different threads so that two entries never interleave inside the
    /// file.
    /// </summary>
    private static readonly object Gate = new();

    private static string? _currentLogPath;

    public static string CurrentLogPath => _currentLogPath ?? CreateLogPath();

    public static void StartSession()
    {
        _currentLogPath = CreateLogPath();
        WriteText($"MelleRel 시작 · {Environment.OSVersion} · {Environment.Version}");
    }

    public static void Write(Exception exception, string context)
    {
        WriteText($"{context}{Environment.NewLine}{exception}");
    }

    public static void Info(string message)
    {
        WriteText(message);
    }

    private static string CreateLogPath()
    {
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AwsPreviewBuildProfile.StorageNamespace,
            "Logs");
        Directory.CreateDirectory(root);
        // The name carries local time to the second, so two sessions started within the same
        // second share one file.
        return Path.Combine(root, $"MelleRel_{DateTime.Now:yyyyMMdd_HHmmss}.log");
    }

    private static void WriteText(string text)
    {
        try
        {
            // The blank line after each entry keeps multi-line exception dumps from Write visually
            // apart from the next entry.
            lock (Gate)
                File.AppendAllText(
                    CurrentLogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {text}{Environment.NewLine}{Environment.NewLine}",
                    Encoding.UTF8);
        }
        catch
        {
            // 로그 기록 실패가 작업 흐름을 멈추게 하지 않습니다.
        }
    }
}
