using System.IO;

namespace Xpdf.App.Diagnostics;

/// <summary>
/// 실행 한 번의 이진 로그 파일이다. Each record is the UTC time in ticks, the level, the event id,
/// the category and the message, written with BinaryWriter.
/// </summary>
public sealed class XpdfLogSession : IDisposable
{
    private static readonly string LogFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Xpdf", "Logs");

    private readonly object _gate = new();
    private BinaryWriter? _writer;

    public XpdfLogSession()
    {
        Directory.CreateDirectory(LogFolder);
        string fileName = $"session-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.xlog";
        _writer = new BinaryWriter(new FileStream(
            Path.Combine(LogFolder, fileName), FileMode.CreateNew, FileAccess.Write, FileShare.Read));
    }

    /// <summary>
    /// Critical entries go to a text file beside the session logs, so they can be read without the
    /// session log's format.
    /// </summary>
    public static string CriticalLogPath => Path.Combine(LogFolder, "critical.log");

    public void Write(BinaryLogLevel level, int eventId, string category, string message)
    {
        // Background tasks write too, so one record is written whole under the lock. A write after
        // Dispose is dropped.
        lock (_gate)
        {
            if (_writer is null) return;
            _writer.Write(DateTime.UtcNow.Ticks);
            _writer.Write((byte)level);
            _writer.Write(eventId);
            _writer.Write(category);
            _writer.Write(message);
            _writer.Flush();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
