/*
 * Reads page structure, renders single pages, applies page edits and extracts page subsets from
 * PDF files, using PDFsharp for structure and Docnet for rasterizing. Every public method first
 * resolves and checks the source path through ValidateSource. The two writing methods save into a
 * uniquely named temporary file beside the destination, reopen it to confirm it parses, and only
 * then move it over the destination; the finally block deletes the temporary file if any step
 * throws. Engine exceptions, except fatal errors, cancellation and already-categorized failures,
 * are converted into PdfDocumentException with a failure category.
 */
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xpdf.Core.Editing;

namespace Xpdf.PdfAdapter;

public sealed class PdfDocumentService
{
    /// <summary>
    /// 512 MiB (536,870,912 bytes). ValidateSource compares the file length against this before any
    /// engine opens the file.
    /// </summary>
    public const long MaximumInputBytes = 512L * 1024L * 1024L;

    /// <summary>
    /// The document is disposed before returning, so the caller receives a detached snapshot of
    /// page sizes and rotations.
    /// </summary>
    public PdfDocumentInfo ReadStructure(string sourcePath)
    {
        var fullPath = ValidateSource(sourcePath);
        using var document = OpenDocument(fullPath, PdfDocumentOpenMode.Import);
        return CreateInfo(fullPath, document);
    }

    /// <summary>
    /// Renders one page with PDFium, which applies the page's own /Rotate. The scale is in pixels
    /// per PDF point, and blank areas come back transparent.
    /// </summary>
    public PdfPageImage RenderPage(string sourcePath, int pageNumber, double scale)
    {
        var fullPath = ValidateSource(sourcePath);
        IDocReader reader;
        try
        {
            // The scale becomes Docnet's PageDimensions factor. TranslateOpenFailure only reports
            // PasswordProtected for PDFsharp's PdfReaderException, so failures from this engine
            // come back as Damaged.
            reader = DocLib.Instance.GetDocReader(fullPath, new PageDimensions(scale));
        }
        catch (Exception exception) when (IsRecoverableEngineFailure(exception))
        {
            throw TranslateOpenFailure(exception);
        }

        using (reader)
        {
            // pageNumber is 1-based here, while Docnet's page reader takes a 0-based index, hence
            // the minus one below. An out-of-range number throws InvalidOperationException rather
            // than PdfDocumentException.
            if (pageNumber < 1 || pageNumber > reader.GetPageCount())
            {
                throw new InvalidOperationException($"페이지 {pageNumber}은(는) 문서에 없습니다.");
            }

            try
            {
                using var page = reader.GetPageReader(pageNumber - 1);
                return new PdfPageImage(page.GetPageWidth(), page.GetPageHeight(), page.GetImage());
            }
            catch (Exception exception) when (IsRecoverableEngineFailure(exception))
            {
                throw TranslateOpenFailure(exception);
            }
        }
    }

    /// <summary>
    /// Edits are applied in memory to a Modify-mode copy and written only to the temporary file.
    /// The source file is never written, and PrepareDestination refuses a destination equal to the
    /// source.
    /// </summary>
    public PdfDocumentInfo SaveAs(
        string sourcePath,
        string destinationPath,
        IReadOnlyList<PageEditOperation> operations)
    {
        ArgumentNullException.ThrowIfNull(operations);

        var sourceFullPath = ValidateSource(sourcePath);
        var destinationFullPath = PrepareDestination(sourceFullPath, destinationPath);
        // The temporary file sits in the destination folder, so the final File.Move stays on the
        // same volume.
        var temporaryPath = CreateTemporaryPath(destinationFullPath);

        try
        {
            PdfDocumentInfo result;
            using (var document = OpenDocument(sourceFullPath, PdfDocumentOpenMode.Modify))
            {
                ApplyOperations(document, operations);
                // This check runs after the edits, so a plan that deletes every page is refused
                // before anything is written.
                if (document.PageCount == 0)
                {
                    throw new InvalidOperationException("문서의 모든 페이지를 삭제할 수 없습니다.");
                }

                SaveDocument(document, temporaryPath);
            }

            // Confirm PDFsharp wrote a structure we can parse before replacing.
            using (var savedDocument = OpenDocument(
                       temporaryPath,
                       PdfDocumentOpenMode.Import))
            {
                // The info is read from the temporary file but carries the destination path,
                // because that file is moved there on the next line.
                result = CreateInfo(destinationFullPath, savedDocument);
            }

            // An existing destination is replaced only after the saved output has reopened
            // successfully.
            File.Move(temporaryPath, destinationFullPath, overwrite: true);
            return result;
        }
        finally
        {
            // After a successful move the temporary path no longer exists. On any exception this
            // removes the partial output.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    public PdfDocumentInfo ExtractPages(
        string sourcePath,
        string destinationPath,
        IReadOnlyList<int> pageNumbers)
    {
        ArgumentNullException.ThrowIfNull(pageNumbers);
        // An empty selection is rejected before any path is validated or folder is created.
        if (pageNumbers.Count == 0)
        {
            throw new InvalidOperationException("추출할 페이지를 하나 이상 골라야 합니다.");
        }

        var sourceFullPath = ValidateSource(sourcePath);
        var destinationFullPath = PrepareDestination(sourceFullPath, destinationPath);
        var temporaryPath = CreateTemporaryPath(destinationFullPath);

        try
        {
            PdfDocumentInfo result;
            using (var source = OpenDocument(sourceFullPath, PdfDocumentOpenMode.Import))
            {
                // Validate the selection against the source before creating
                // the output, so an invalid number never leaves a partial file.
                foreach (int pageNumber in pageNumbers)
                {
                    if (pageNumber < 1 || pageNumber > source.PageCount)
                    {
                        throw new InvalidOperationException(
                            $"페이지 {pageNumber}은(는) 문서에 없습니다.");
                    }
                }

                using var extracted = new PdfDocument();
                // Pages are added in the order given, and the list is neither sorted nor
                // de-duplicated here.
                foreach (int pageNumber in pageNumbers)
                {
                    // Adding a page already owned by another document makes
                    // PDFsharp copy it into the new document.
                    extracted.AddPage(source.Pages[pageNumber - 1]);
                }

                SaveDocument(extracted, temporaryPath);
            }

            using (var savedDocument = OpenDocument(
                       temporaryPath,
                       PdfDocumentOpenMode.Import))
            {
                result = CreateInfo(destinationFullPath, savedDocument);
            }

            File.Move(temporaryPath, destinationFullPath, overwrite: true);
            return result;
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private static string PrepareDestination(string sourceFullPath, string destinationPath)
    {
        string destinationFullPath = Path.GetFullPath(destinationPath);
        // The comparison ignores case, so "a.pdf" and "A.PDF" count as the same file. The check
        // matters because the destination is overwritten.
        if (string.Equals(sourceFullPath, destinationFullPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("원본 파일과 다른 경로를 선택해야 합니다.");
        }

        // Path.GetDirectoryName returns null for a root path such as "C:\", which leaves no folder
        // to save into.
        string? directoryPath = Path.GetDirectoryName(destinationFullPath);
        if (directoryPath is null)
        {
            throw new InvalidOperationException("저장할 폴더를 확인할 수 없습니다.");
        }

        // This creates any missing parent folders and does nothing if the folder already exists.
        Directory.CreateDirectory(directoryPath);
        return destinationFullPath;
    }

    private static string CreateTemporaryPath(string destinationFullPath)
    {
        // The null-forgiving operator relies on PrepareDestination having already rejected a null
        // directory. The name takes the form ".out.pdf.<32 hex digits>.tmp", so concurrent saves
        // to the same destination do not collide.
        string directoryPath = Path.GetDirectoryName(destinationFullPath)!;
        string fileName = Path.GetFileName(destinationFullPath);
        return Path.Combine(directoryPath, $".{fileName}.{Guid.NewGuid():N}.tmp");
    }

    private static string ValidateSource(string sourcePath)
    {
        // Null, empty or whitespace input throws an ArgumentException type, not
        // PdfDocumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);

        string fullPath = Path.GetFullPath(sourcePath);
        var info = new FileInfo(fullPath);
        if (!info.Exists)
        {
            throw new PdfDocumentException(
                PdfDocumentFailure.NotFound,
                "PDF 파일을 찾을 수 없습니다.");
        }

        // Only the extension is checked here. The file's contents are checked later, when an
        // engine opens it.
        if (!string.Equals(info.Extension, ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            throw new PdfDocumentException(
                PdfDocumentFailure.UnsupportedFormat,
                "PDF 파일만 열 수 있습니다.");
        }

        // A zero-length file is reported as UnsupportedFormat before the size cap is checked.
        if (info.Length == 0)
        {
            throw new PdfDocumentException(
                PdfDocumentFailure.UnsupportedFormat,
                "빈 파일은 열 수 없습니다.");
        }

        if (info.Length > MaximumInputBytes)
        {
            throw new PdfDocumentException(
                PdfDocumentFailure.TooLarge,
                "512MB를 초과하는 PDF는 열 수 없습니다.");
        }

        return fullPath;
    }

    private static PdfDocument OpenDocument(string fullPath, PdfDocumentOpenMode mode)
    {
        try
        {
            return PdfReader.Open(fullPath, mode);
        }
        catch (Exception exception) when (IsRecoverableEngineFailure(exception))
        {
            throw TranslateOpenFailure(exception);
        }
    }

    private static void SaveDocument(PdfDocument document, string temporaryPath)
    {
        try
        {
            document.Save(temporaryPath);
        }
        catch (Exception exception) when (IsRecoverableEngineFailure(exception))
        {
            // The message can say the original is unchanged because all saves target the temporary
            // path.
            throw new PdfDocumentException(
                PdfDocumentFailure.SaveFailed,
                "PDF를 저장하지 못했습니다. 원본 파일은 변경되지 않았습니다.",
                exception);
        }
    }

    /// <summary>
    /// This filter is used in catch-when clauses. It lets out-of-memory, stack overflow,
    /// cancellation and an existing PdfDocumentException propagate untouched, so a categorized
    /// failure is never rewrapped as Damaged or SaveFailed.
    /// </summary>
    private static bool IsRecoverableEngineFailure(Exception exception)
    {
        return exception is not OutOfMemoryException
            and not StackOverflowException
            and not OperationCanceledException
            and not PdfDocumentException;
    }

    private static PdfDocumentException TranslateOpenFailure(Exception exception)
    {
        // Password detection depends only on the PDFsharp exception's message text. Every other
        // failure is treated as Damaged.
        if (exception is PdfReaderException &&
            exception.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
        {
            return new PdfDocumentException(
                PdfDocumentFailure.PasswordProtected,
                "암호가 걸린 PDF입니다. 이 버전에서는 열 수 없습니다.",
                exception);
        }

        return new PdfDocumentException(
            PdfDocumentFailure.Damaged,
            "PDF 구조를 읽을 수 없습니다. 파일이 손상되었거나 지원하지 않는 형식입니다.",
            exception);
    }

    private static void ApplyOperations(PdfDocument document, IReadOnlyList<PageEditOperation> operations)
    {
        // The plan is built against the source page count and answers every query by original
        // 1-based page number.
        var plan = PageEditPlan.Resolve(document.PageCount, operations);

        // Mutate the still-original pages first, addressed by original index,
        // so a shift caused by deleting or reordering a later page can never
        // rotate the wrong page.
        for (int sourcePageNumber = 1; sourcePageNumber <= plan.SourcePageCount; sourcePageNumber++)
        {
            int delta = plan.RotationDelta(sourcePageNumber);
            // Deleted pages are skipped, because rotating them would have no effect on the output.
            if (plan.IsDeleted(sourcePageNumber) || delta == 0)
            {
                continue;
            }

            PdfPage page = document.Pages[sourcePageNumber - 1];
            // The existing /Rotate is sanitized first, so a value that is not a multiple of 90
            // contributes nothing before the delta is added.
            page.Rotate = PageEditPlan.NormalizeRotation(
                SanitizeRotation(page.Rotate) + delta);
        }

        // Remove deleted pages from the end backward so earlier removals do not
        // shift the remaining targets.
        for (int sourcePageNumber = plan.SourcePageCount; sourcePageNumber >= 1; sourcePageNumber--)
        {
            if (plan.IsDeleted(sourcePageNumber))
            {
                // For example, when deleting pages 2 and 4 of 5, index 3 is removed before index
                // 1, so page 2 is still at index 1 when its turn comes.
                document.Pages.RemoveAt(sourcePageNumber - 1);
            }
        }

        ReorderPages(document, plan);
    }

    private static void ReorderPages(PdfDocument document, PageEditPlan plan)
    {
        // desiredOrder holds the surviving pages' original numbers in their final order.
        // currentOrder mirrors the document's order after deletions, also by original number.
        int[] desiredOrder = [.. plan.RemainingPages.Select(entry => entry.SourcePageNumber)];
        var currentOrder = Enumerable.Range(1, plan.SourcePageCount)
            .Where(sourcePageNumber => !plan.IsDeleted(sourcePageNumber))
            .ToList();
        // A mismatch means the plan's RemainingPages disagree with its own IsDeleted answers.
        if (currentOrder.Count != desiredOrder.Length)
        {
            throw new InvalidOperationException("편집 계획과 문서의 페이지 수가 맞지 않습니다.");
        }

        // Each step moves the wanted page into targetIndex, leaving every earlier position final.
        // For example, current [1,3,4] and desired [4,1,3]: page 4 moves from index 2 to index 0,
        // giving [4,1,3], and no further moves are needed.
        for (int targetIndex = 0; targetIndex < desiredOrder.Length; targetIndex++)
        {
            int sourcePageNumber = desiredOrder[targetIndex];
            int currentIndex = currentOrder.IndexOf(sourcePageNumber);
            if (currentIndex < 0)
            {
                throw new InvalidOperationException("편집 계획이 가리키는 페이지를 찾을 수 없습니다.");
            }

            if (currentIndex != targetIndex)
            {
                document.Pages.MovePage(currentIndex, targetIndex);
                // currentOrder is updated exactly as the page move was made, so later IndexOf
                // lookups keep matching the document.
                currentOrder.RemoveAt(currentIndex);
                currentOrder.Insert(targetIndex, sourcePageNumber);
            }
        }
    }

    private static PdfDocumentInfo CreateInfo(string path, PdfDocument document)
    {
        // PageNumber is the page's 1-based position in this document, not its number in the
        // original source.
        PdfPageInfo[] pages = [.. document.Pages
            .Cast<PdfPage>()
            .Select((page, index) => new PdfPageInfo(
                index + 1,
                page.Width.Point,
                page.Height.Point,
                SanitizeRotation(page.Rotate)))];

        return new PdfDocumentInfo(path, pages);
    }

    private static int SanitizeRotation(int rotation)
    {
        int normalized = PageEditPlan.NormalizeRotation(rotation);
        // A normalized rotation that is not a multiple of 90 is reported as 0.
        return normalized % 90 == 0 ? normalized : 0;
    }
}
