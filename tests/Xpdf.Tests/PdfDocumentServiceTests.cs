/*
 * Integration tests that build small PDFs with PDFsharp in a per-test temporary folder and check
 * the service's structure reading, edited save, rendering, extraction and error reporting against
 * them. Pages are told apart by width, so page order can be read back from sizes.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xpdf.Core.Editing;
using Xpdf.Core.Viewing;
using Xpdf.PdfAdapter;

namespace Xpdf.Tests;

public sealed class PdfDocumentServiceTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test and disposes it, so each test gets its own folder,
    /// deleted with its contents afterwards.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("xpdf-tests-").FullName;
    private readonly PdfDocumentService _service = new();

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Makes a PDF whose pages are told apart by their sizes in points.
    /// </summary>
    private string MakePdf(string name, params (double Width, double Height, int Rotate)[] pages)
    {
        string path = Path.Combine(_folder, name);
        using var document = new PdfDocument();
        foreach (var (width, height, rotate) in pages)
        {
            PdfPage page = document.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(height);
            // Sizes are set unrotated; /Rotate is stored separately.
            page.Rotate = rotate;
        }
        document.Save(path);
        return path;
    }

    [Fact]
    public void ReadStructure_ReportsNumbersSizesAndRotations()
    {
        string path = MakePdf("two.pdf", (200, 300, 0), (400, 250, 90));

        var info = _service.ReadStructure(path);

        Assert.Equal(Path.GetFullPath(path), info.SourcePath);
        // The 90-degree page reports its unrotated 400 x 250 size, with the rotation given apart.
        Assert.Equal(
            [new PdfPageInfo(1, 200, 300, 0), new PdfPageInfo(2, 400, 250, 90)],
            info.Pages);
    }

    [Fact]
    public void SaveAs_AppliesRotationDeletionAndMove_AndLeavesSourceUnchanged()
    {
        string source = MakePdf("source.pdf", (100, 500, 0), (200, 500, 0), (300, 500, 0));
        byte[] before = File.ReadAllBytes(source);
        string destination = Path.Combine(_folder, "edited.pdf");
        PageEditOperation[] operations =
        [
            new(PageEditKind.RotateClockwise, 1),
            new(PageEditKind.Delete, 2),
            // Page 1 passes the deleted page 2, giving [3, 1].
            new(PageEditKind.MoveLater, 1)
        ];

        var result = _service.SaveAs(source, destination, operations);

        Assert.Equal(before, File.ReadAllBytes(source));
        Assert.Equal(result.Pages, _service.ReadStructure(destination).Pages);
        // Kept pages in output order: old page 3 unchanged, then old page 1 turned 90.
        Assert.Equal(
            [new PdfPageInfo(1, 300, 500, 0), new PdfPageInfo(2, 100, 500, 90)],
            result.Pages);
        // No *.tmp file remains after the write.
        Assert.Empty(Directory.GetFiles(_folder, "*.tmp"));
    }

    [Fact]
    public void RenderPage_SizesByTheRotatedPage_AndDrawsItsShapes()
    {
        string path = MakePdf("shapes.pdf", (200, 300, 0), (400, 250, 90));
        // Page 1 gets a red square drawn into the saved file, so rendering can be checked by pixel
        // color.
        using (var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify))
        {
            using (var graphics = XGraphics.FromPdfPage(document.Pages[0]))
            {
                graphics.DrawRectangle(XBrushes.Red, 50, 50, 100, 100);
            }
            document.Save(path);
        }
        const double scale = 0.5;

        foreach (var page in _service.ReadStructure(path).Pages)
        {
            var image = _service.RenderPage(path, page.PageNumber, scale);
            var expected = PageViewLayout.BaseSize(page.WidthPoints, page.HeightPoints, page.Rotation);
            // BaseSize returns DIP; times 72/96 gives points and times scale gives pixels. Page 2,
            // 400 x 250 turned 90, gives 250 x 400 points, so a 125 x 200 image.
            Assert.Equal(expected.Width * 72 / 96 * scale, image.Width, precision: 6);
            Assert.Equal(expected.Height * 72 / 96 * scale, image.Height, precision: 6);
            Assert.Equal(image.Width * image.Height * 4, image.Bgra.Length);
        }

        var shapes = _service.RenderPage(path, 1, scale);
        // The rectangle covers points 50 to 150, so pixel (50, 50) lies inside and (5, 5) outside.
        Assert.Equal([0, 0, 255, 255], shapes.Bgra.AsSpan((50 * shapes.Width + 50) * 4, 4).ToArray());
        // Alpha 0 outside the square: the background is transparent.
        Assert.Equal(0, shapes.Bgra[(5 * shapes.Width + 5) * 4 + 3]);
        // A page beyond the count is refused.
        Assert.Throws<InvalidOperationException>(() => _service.RenderPage(path, 3, scale));
    }

    [Fact]
    public void ExtractPages_CopiesTheParsedRangeInItsOrder()
    {
        string source = MakePdf("source.pdf", (100, 500, 0), (200, 500, 0), (300, 500, 0));
        string destination = Path.Combine(_folder, "extracted.pdf");

        // "3, 1-2" gives [3, 1, 2], read back as widths 300, 100, 200.
        _service.ExtractPages(source, destination, PageRange.Parse("3, 1-2", 3));

        Assert.Equal(
            [300d, 100d, 200d],
            _service.ReadStructure(destination).Pages.Select(page => page.WidthPoints));
    }

    [Fact]
    public void UnreadableSources_AreRefusedWithTheirCause()
    {
        string missing = Path.Combine(_folder, "missing.pdf");
        string text = Path.Combine(_folder, "notes.txt");
        // A .txt file with a PDF header and a zero-byte .pdf are both UnsupportedFormat; non-PDF
        // text under a .pdf name is Damaged.
        File.WriteAllText(text, "%PDF-1.4");
        string empty = Path.Combine(_folder, "empty.pdf");
        File.WriteAllBytes(empty, []);
        string damaged = Path.Combine(_folder, "damaged.pdf");
        File.WriteAllText(damaged, "this is not a PDF structure");

        Assert.Equal(PdfDocumentFailure.NotFound, FailureOf(missing));
        Assert.Equal(PdfDocumentFailure.UnsupportedFormat, FailureOf(text));
        Assert.Equal(PdfDocumentFailure.UnsupportedFormat, FailureOf(empty));
        Assert.Equal(PdfDocumentFailure.Damaged, FailureOf(damaged));
    }

    private PdfDocumentFailure FailureOf(string path) =>
        Assert.Throws<PdfDocumentException>(() => _service.ReadStructure(path)).Failure;

    [Fact]
    public void Writes_RefuseTheSourcePathAndDeletingEveryPage()
    {
        string source = MakePdf("source.pdf", (100, 500, 0), (200, 500, 0));
        string destination = Path.Combine(_folder, "out.pdf");

        // A destination that differs from the source only in letter case is refused, as is
        // deleting every page; neither leaves an output or temp file.
        Assert.Throws<InvalidOperationException>(() =>
            _service.SaveAs(source, source.ToUpperInvariant().Replace(".PDF", ".pdf"), []));
        Assert.Throws<InvalidOperationException>(() => _service.SaveAs(source, destination,
            [new(PageEditKind.Delete, 1), new(PageEditKind.Delete, 2)]));
        Assert.False(File.Exists(destination));
        Assert.Empty(Directory.GetFiles(_folder, "*.tmp"));
    }
}
