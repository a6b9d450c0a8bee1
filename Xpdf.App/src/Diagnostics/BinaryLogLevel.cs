namespace Xpdf.App.Diagnostics;

/// <summary>
/// Stored as one byte in each binary log record.
/// </summary>
public enum BinaryLogLevel : byte
{
    Information,
    Warning,
    Error
}
