/*
 * Pairs the exception message with a PdfDocumentFailure category, so callers can branch on the
 * kind of failure without parsing localized text.
 */
namespace Xpdf.PdfAdapter;

public enum PdfDocumentFailure
{
    NotFound,
    UnsupportedFormat,
    TooLarge,
    PasswordProtected,
    Damaged,
    SaveFailed
}

public sealed class PdfDocumentException(
    PdfDocumentFailure failure,
    string message,
    Exception? innerException = null)
    : Exception(message, innerException)
{
    public PdfDocumentFailure Failure { get; } = failure;
}
