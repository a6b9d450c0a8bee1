namespace Xpdf.PdfAdapter;

/// <summary>
/// PageNumber is one-based, and width and height are in PDF points.
/// </summary>
public sealed record PdfPageInfo(
    int PageNumber,
    double WidthPoints,
    double HeightPoints,
    int Rotation);

public sealed record PdfDocumentInfo(
    string SourcePath,
    IReadOnlyList<PdfPageInfo> Pages);

/// <summary>
/// A rendered page: Bgra holds Width x Height pixels, four bytes each, row by row.
/// </summary>
public sealed record PdfPageImage(int Width, int Height, byte[] Bgra);
