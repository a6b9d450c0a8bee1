/*
 * Appends one line per call to a text log, creating its folder first, and turns every failure into
 * a false return.
 */
using System.IO;

namespace Xpdf.App.Diagnostics;

public static class CriticalLogFile
{
    /// <summary>
    /// Runs inside the unhandled-exception handlers, so it reports failure instead of throwing.
    /// </summary>
    public static bool TryWrite(string path, string context, Exception? exception)
    {
        try
        {
            string? folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            string detail = exception is null
                ? "(예외 정보 없음)"
                : $"{exception.GetType().FullName}: {exception.Message}";
            // Line layout: UTC round-trip (O) time, bracketed context, then the exception's type
            // and message, or a fixed placeholder for null.
            File.AppendAllText(path, $"{DateTime.UtcNow:O} [{context}] {detail}{Environment.NewLine}");
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
