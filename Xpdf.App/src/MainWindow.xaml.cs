/*
 * Opens a PDF through PdfDocumentService on a background task and records page edits as operations
 * in an EditHistory. After each change it resolves them into a PageEditPlan, which reorders and
 * flags the navigator items and drives the page view. Bitmaps are rendered off the UI thread,
 * frozen and cached by page and pixel scale, and a version counter drops renders that a newer view
 * update has overtaken. Save as and extract write through the service while the window is
 * disabled. Failures are logged with paths and the user name redacted.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Xpdf.App.Diagnostics;
using Xpdf.Core.Caching;
using Xpdf.Core.Editing;
using Xpdf.Core.Viewing;
using Xpdf.PdfAdapter;

namespace Xpdf.App;

/// <summary>
/// 문서를 열고 쪽 탐색, 확대, 쪽 편집, 다른 이름으로 저장과 추출을 잇는 주 창
/// </summary>
public partial class MainWindow
{
    private const string PdfFilter = "PDF 파일 (*.pdf)|*.pdf";
    /// <summary>
    /// Pixels per PDF point for thumbnails: a 612-point page becomes about 122 pixels wide.
    /// </summary>
    private const double ThumbnailScale = 0.2d;
    /// <summary>
    /// Budget for the page cache is 256 MiB. At 4 bytes per pixel a 1000 x 1300 bitmap costs
    /// 5,200,000 bytes, so about 51 of them fit.
    /// </summary>
    private const long PageCacheBytes = 256L * 1024L * 1024L;

    private readonly PdfDocumentService _service = new();
    private readonly EditHistory _history = new();
    private readonly ObservableCollection<PageListItem> _navigator = [];
    /// <summary>
    /// Keyed by page and pixel scale, so each zoom or DPI gets its own entry; the cost matches the
    /// Bgra32 bitmaps made by RenderBitmap.
    /// </summary>
    private readonly BoundedLruCache<(int PageNumber, double Scale), BitmapSource> _pageCache =
        new(PageCacheBytes, bitmap => (long)bitmap.PixelWidth * bitmap.PixelHeight * 4L);
    private PdfDocumentInfo? _document;
    private PageEditPlan? _plan;
    /// <summary>
    /// Indexed by source page number minus one; _navigator holds the same items in plan order.
    /// </summary>
    private PageListItem[] _pageItems = [];
    private PageZoomMode _zoomMode = PageZoomMode.FitPage;
    private double _zoom = 1d;
    /// <summary>
    /// Raised on every page-view update, so a render that finishes after a newer one is dropped.
    /// </summary>
    private int _pageViewVersion;

    public MainWindow()
    {
        InitializeComponent();
        PageList.ItemsSource = _navigator;
        // Runs before any document is open; with no selection the edit-button check stops before
        // it reads _plan, which is still null.
        UpdateCommands();
    }

    private int? SelectedPageNumber => (PageList.SelectedItem as PageListItem)?.PageNumber;

    public async Task OpenDocumentAsync(string path)
    {
        // Asked first, so declining leaves the open document and its edits untouched.
        if (!ConfirmDiscard())
        {
            return;
        }

        try
        {
            // Reading runs on the thread pool and LoadDocument resumes on the UI thread; only
            // PdfDocumentException is handled here.
            LoadDocument(await Task.Run(() => _service.ReadStructure(path)));
        }
        catch (PdfDocumentException exception)
        {
            ShowFailure(6201, "Document.Open", exception);
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!ConfirmDiscard())
        {
            // Cancelled before the base call so the Closing event sees the decision.
            e.Cancel = true;
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// No dialog when the history has no changes; otherwise only a Yes answer allows discarding.
    /// </summary>
    private bool ConfirmDiscard() =>
        !_history.HasChanges ||
        MessageBox.Show(
            this,
            "저장하지 않은 편집이 있습니다. 편집을 버리시겠습니까?",
            Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;

    private void LoadDocument(PdfDocumentInfo document)
    {
        _document = document;
        _history.Clear();
        // Cached bitmaps are keyed by page number, which now names another file's pages.
        _pageCache.Clear();
        // One item per source page in file order, so an item's index is its page number minus one.
        _pageItems = [.. document.Pages.Select(page => new PageListItem(page.PageNumber))];
        // Emptied and refilled rather than replaced, because PageList is bound to this instance in
        // the constructor.
        _navigator.Clear();
        foreach (var item in _pageItems)
        {
            _navigator.Add(item);
        }

        Title = $"{Path.GetFileName(document.SourcePath)} - Xpdf";
        StatusText.Text = $"{document.Pages.Count}쪽";
        Replan(1);
    }

    /// <summary>
    /// Resolves the plan from the history again and lets the navigator, the edit list and the page
    /// view follow it. A page that the plan deletes hands the selection to the nearest remaining one.
    /// </summary>
    private void Replan(int? pageNumber)
    {
        // Rebuilt from the full operation list on each call; Order lists deleted pages too, which
        // stay in the navigator, only flagged.
        _plan = PageEditPlan.Resolve(_document!.Pages.Count, _history.Operations);
        // Each pass moves the item for position index into place. From [1, 2, 3] with Order [3, 2,
        // 1]: Move(2, 0) gives [3, 1, 2], then Move(2, 1) gives [3, 2, 1].
        for (int index = 0; index < _plan.Order.Count; index++)
        {
            var item = _pageItems[_plan.Order[index] - 1];
            item.IsDeleted = _plan.IsDeleted(item.PageNumber);
            // Moving keeps the selection, where replacing the items would clear it.
            int current = _navigator.IndexOf(item);
            if (current != index)
            {
                _navigator.Move(current, index);
            }
        }

        // A new array each time gives the edit list a new source, so it shows the current
        // operations.
        EditList.ItemsSource = _history.Operations.ToArray();
        if (pageNumber is int page && _plan.IsDeleted(page))
        {
            // In the tests, deleted page 2 with Order [3, 2, 1] yields 1, and deleting page 3 of 3
            // yields 2.
            pageNumber = _plan.FindSelectablePage(page);
        }

        object? selected = pageNumber is int number ? _pageItems[number - 1] : null;
        // Reselecting the same item raises no SelectionChanged, so the view is refreshed directly
        // to show a new rotation; otherwise the selection change does it.
        if (ReferenceEquals(PageList.SelectedItem, selected))
        {
            ShowSelectedPage();
        }
        else
        {
            PageList.SelectedItem = selected;
        }
    }

    private void UpdateCommands()
    {
        DocumentButtons.IsEnabled = _document is not null;
        // Edits are offered only for a selected page the plan keeps.
        EditButtons.IsEnabled = SelectedPageNumber is int page && !_plan!.IsDeleted(page);
        UndoButton.IsEnabled = _history.CanUndo;
        RedoButton.IsEnabled = _history.CanRedo;
    }

    private async void ShowSelectedPage()
    {
        // Taken before any await; each later step compares against it.
        int version = ++_pageViewVersion;
        UpdateCommands();
        if (_document is null || SelectedPageNumber is not int pageNumber)
        {
            PageImage.Source = null;
            PageBorder.Visibility = Visibility.Collapsed;
            return;
        }

        var page = _document.Pages[pageNumber - 1];
        int delta = _plan!.RotationDelta(pageNumber);
        // Page size after its own /Rotate plus the pending delta, in DIP; it sizes the border and
        // the fit.
        var turnedSize = PageViewLayout.BaseSize(page.WidthPoints, page.HeightPoints, page.Rotation + delta);
        if (_zoomMode != PageZoomMode.Custom)
        {
            // Fit uses the viewport minus the border's margins. A 1056 x 816 page in a 528-wide
            // viewport fits width at 0.5.
            _zoom = PageViewLayout.FitZoom(
                turnedSize,
                PageScroller.ViewportWidth - PageBorder.Margin.Left - PageBorder.Margin.Right,
                PageScroller.ViewportHeight - PageBorder.Margin.Top - PageBorder.Margin.Bottom,
                _zoomMode);
        }

        ZoomText.Text = $"{PageViewLayout.ToPercent(_zoom)}%";
        var shown = PageViewLayout.Scale(turnedSize, _zoom);
        PageBorder.Width = shown.Width;
        PageBorder.Height = shown.Height;
        PageBorder.Visibility = Visibility.Visible;
        // The bitmap already carries the page's own /Rotate; the pending delta turns the image.
        var rendered = PageViewLayout.Scale(
            PageViewLayout.BaseSize(page.WidthPoints, page.HeightPoints, page.Rotation), _zoom);
        PageImage.Width = rendered.Width;
        PageImage.Height = rendered.Height;
        // A layout transform, unlike a render transform, swaps the image's layout box for 90 or
        // 270 degrees, so the turned image fills the border sized from turnedSize.
        PageImage.LayoutTransform = new RotateTransform(delta);

        // Pixels per PDF point: zoom, times 96/72 for points to DIP, times device pixels per DIP.
        // At zoom 1 and 150% scaling that is 2, so a 612-point page renders 1224 pixels wide.
        double scale = _zoom * 96d / 72d * VisualTreeHelper.GetDpi(this).PixelsPerDip;
        if (!_pageCache.TryGet((pageNumber, scale), out var bitmap))
        {
            // Cleared so the previous page is not shown while this one renders.
            PageImage.Source = null;
            // Read before the await so the task renders the file that was current when it started,
            // even if another document loads meanwhile.
            string path = _document.SourcePath;
            try
            {
                bitmap = await Task.Run(() => RenderBitmap(path, pageNumber, scale));
            }
            catch (Exception exception) when (exception is PdfDocumentException or InvalidOperationException)
            {
                if (version == _pageViewVersion)
                {
                    StatusText.Text = exception.Message;
                    LogFailure(6204, "Page.Render", exception);
                }

                return;
            }

            // A newer update has begun; this bitmap is neither shown nor cached.
            if (version != _pageViewVersion)
            {
                return;
            }

            _pageCache.Set((pageNumber, scale), bitmap);
        }

        PageImage.Source = bitmap;
    }

    /// <summary>
    /// Runs off the UI thread; the frozen bitmap may then be used on any thread.
    /// </summary>
    private BitmapSource RenderBitmap(string path, int pageNumber, double scale)
    {
        // The service returns BGRA bytes, width x height x 4, so each row's stride is width x 4.
        var image = _service.RenderPage(path, pageNumber, scale);
        var bitmap = BitmapSource.Create(
            image.Width, image.Height, 96d, 96d, PixelFormats.Bgra32, null, image.Bgra, image.Width * 4);
        // Freezing lets the UI thread use a bitmap created on a pool thread.
        bitmap.Freeze();
        return bitmap;
    }

    private async void PageItem_Loaded(object sender, RoutedEventArgs e)
    {
        // Thumbnails load when an item's container loads; the flag stops a second request when the
        // container loads again, even after a failure.
        if (((FrameworkElement)sender).DataContext is not PageListItem item ||
            item.ThumbnailRequested ||
            _document is null)
        {
            return;
        }

        item.ThumbnailRequested = true;
        string path = _document.SourcePath;
        try
        {
            // Thumbnails use the fixed 0.2 scale with no DPI factor and bypass the page cache.
            item.Thumbnail = await Task.Run(() => RenderBitmap(path, item.PageNumber, ThumbnailScale));
        }
        catch (Exception exception) when (exception is PdfDocumentException or InvalidOperationException)
        {
            item.ThumbnailFailed = true;
        }
    }

    private void PageList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        ShowSelectedPage();

    private void PageScroller_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only fit modes depend on the viewport size.
        if (_zoomMode != PageZoomMode.Custom)
        {
            ShowSelectedPage();
        }
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = PdfFilter };
        if (dialog.ShowDialog(this) == true)
        {
            await OpenDocumentAsync(dialog.FileName);
        }
    }

    /// <summary>
    /// The zoom passed here is replaced by the fit that ShowSelectedPage computes.
    /// </summary>
    private void FitPage_Click(object sender, RoutedEventArgs e) => SetZoom(PageZoomMode.FitPage, _zoom);

    private void FitWidth_Click(object sender, RoutedEventArgs e) => SetZoom(PageZoomMode.FitWidth, _zoom);

    /// <summary>
    /// NextZoom steps a ladder; per the tests 1 and 1.0004 step up to 1.25, 1 steps down to 0.75,
    /// and 8 up gives MaximumZoom.
    /// </summary>
    private void ZoomIn_Click(object sender, RoutedEventArgs e) =>
        SetZoom(PageZoomMode.Custom, PageViewLayout.NextZoom(_zoom, 1));

    private void ZoomOut_Click(object sender, RoutedEventArgs e) =>
        SetZoom(PageZoomMode.Custom, PageViewLayout.NextZoom(_zoom, -1));

    private void SetZoom(PageZoomMode mode, double zoom)
    {
        _zoomMode = mode;
        _zoom = zoom;
        ShowSelectedPage();
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedPageNumber is not int pageNumber)
        {
            return;
        }

        // The button's Tag must name a PageEditKind member; Enum.Parse throws otherwise.
        var kind = Enum.Parse<PageEditKind>((string)((Button)sender).Tag);
        _history.Add(new PageEditOperation(kind, pageNumber));
        // After a delete the selection passes to the nearest remaining page.
        Replan(pageNumber);
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        _history.Undo();
        Replan(SelectedPageNumber);
    }

    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        _history.Redo();
        Replan(SelectedPageNumber);
    }

    private async void SaveAs_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = PdfFilter,
            FileName = Path.GetFileNameWithoutExtension(_document!.SourcePath) + " (편집).pdf"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        string source = _document.SourcePath;
        PageEditOperation[] operations = [.. _history.Operations];
        // The window stays disabled until the copy is opened, so no edit is made meanwhile and lost.
        IsEnabled = false;
        try
        {
            // The window switches to the saved copy: history and cache are reset, so no unsaved
            // changes remain.
            LoadDocument(await Task.Run(() => _service.SaveAs(source, dialog.FileName, operations)));
            StatusText.Text = $"저장했습니다: {Path.GetFileName(dialog.FileName)}";
        }
        catch (Exception exception) when (exception is PdfDocumentException or InvalidOperationException)
        {
            ShowFailure(6202, "Document.SaveAs", exception);
        }
        finally
        {
            // Re-enabled on success, on a handled failure, or on any other exception.
            IsEnabled = true;
        }
    }

    private async void Extract_Click(object sender, RoutedEventArgs e)
    {
        // Extraction works on source page numbers and the file on disk, not on pending edits.
        var extractDialog = new ExtractPagesWindow(_document!.Pages.Count, SelectedPageNumber ?? 1)
        {
            Owner = this
        };
        if (extractDialog.ShowDialog() != true)
        {
            return;
        }

        var saveDialog = new SaveFileDialog
        {
            Filter = PdfFilter,
            FileName = Path.GetFileNameWithoutExtension(_document.SourcePath) + " (추출).pdf"
        };
        if (saveDialog.ShowDialog(this) != true)
        {
            return;
        }

        string source = _document.SourcePath;
        var pages = extractDialog.SelectedPages;
        IsEnabled = false;
        try
        {
            // The extracted file is not opened; the current document and its edits stay.
            var extracted = await Task.Run(() => _service.ExtractPages(source, saveDialog.FileName, pages));
            StatusText.Text = $"{extracted.Pages.Count}쪽을 추출했습니다: {Path.GetFileName(saveDialog.FileName)}";
        }
        catch (Exception exception) when (exception is PdfDocumentException or InvalidOperationException)
        {
            ShowFailure(6203, "Document.Extract", exception);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void ShowFailure(int eventId, string category, Exception exception)
    {
        LogFailure(eventId, category, exception);
        // The user sees the unredacted message; only the logged copy is sanitized.
        MessageBox.Show(this, exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Nothing is logged when the app has no log session; Sanitize returns null only for a null
    /// message.
    /// </summary>
    private static void LogFailure(int eventId, string category, Exception exception) =>
        ((App)Application.Current).LogSession?.Write(
            BinaryLogLevel.Error,
            eventId,
            category,
            XpdfLogRedaction.Sanitize(exception.Message) ?? string.Empty);
}
