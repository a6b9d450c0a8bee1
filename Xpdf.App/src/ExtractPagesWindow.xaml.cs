/*
 * Runs a dialog where the user types page ranges such as 1-3, 7 for a document of known page
 * count. Each edit reparses the text with PageRange.Parse, shows either a preview of the chosen
 * pages or the parse error, and enables the Extract button to match. Enter or the button parses
 * again and, on success, stores the pages in SelectedPages and sets DialogResult to true;
 * cancelling closes without setting either.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Xpdf.Core.Editing;

namespace Xpdf.App;

/// <summary>
/// 텍스트 범위를 읽어 고르는 추출 창을 맡는 클래스
/// </summary>
public partial class ExtractPagesWindow
{
    private readonly int _pageCount;

    public ExtractPagesWindow(
        int pageCount,
        int currentPage)
    {
        // A count below 1 throws, because no range could then be valid.
        ArgumentOutOfRangeException.ThrowIfLessThan(
            pageCount,
            1,
            nameof(pageCount));

        InitializeComponent();

        _pageCount = pageCount;
        HintText.Text =
            $"1부터 {pageCount}까지 쓸 수 있습니다. 쉼표로 나누고 범위는 하이픈으로 적습니다. " +
            $"뒤를 비우면 끝까지입니다. 예: 1-3, {pageCount}";
        // The current page is pre-filled only when it lies between 1 and pageCount; otherwise the
        // box starts at 1.
        RangeBox.Text =
            currentPage >= 1 && currentPage <= pageCount
                ? currentPage.ToString(CultureInfo.CurrentCulture)
                : "1";

        // Selecting all text makes the first keystroke replace the suggestion.
        RangeBox.SelectAll();
        RangeBox.Focus();
    }

    /// <summary>
    /// 추출하기로 고른 쪽 번호를 가져옵니다.
    /// </summary>
    /// <returns>
    /// 쪽 번호를 담은 읽기 전용 목록입니다.
    /// </returns>
    public IReadOnlyList<int> SelectedPages
    {
        get;
        private set;
    }

    private void RangeBox_TextChanged(
        object sender,
        System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdatePreview();
    }

    private void RangeBox_KeyDown(
        object sender,
        KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Marking Enter handled keeps other handlers from acting on the same key press.
        e.Handled = true;
        TryExtract();
    }

    private void Extract_Click(
        object sender,
        RoutedEventArgs e)
    {
        TryExtract();
    }

    private void Cancel_Executed(
        object sender,
        ExecutedRoutedEventArgs e)
    {
        Close();
    }

    private void UpdatePreview()
    {
        if (TryParse(out IReadOnlyList<int> pages, out string message))
        {
            PreviewText.Foreground =
                (System.Windows.Media.Brush)FindResource(
                    "SecondaryTextBrush");
            PreviewText.Text =
                $"{pages.Count}쪽을 추출합니다: {Describe(pages)}";
            ExtractButton.IsEnabled = true;
        }
        else
        {
            PreviewText.Foreground =
                (System.Windows.Media.Brush)FindResource("WarningBrush");
            PreviewText.Text = message;
            ExtractButton.IsEnabled = false;
        }
    }

    private static string Describe(IReadOnlyList<int> pages)
    {
        // At most 12 numbers are shown; with 15 selected pages, the first 12 are listed and then
        // an ellipsis.
        string simple = string.Join(", ", pages.Take(12));

        return pages.Count > 12
            ? $"{simple} …"
            : simple;
    }

    private bool TryParse(
        out IReadOnlyList<int> pages,
        out string message)
    {
        try
        {
            // PageRange.Parse reports bad input with FormatException, and its message becomes the
            // warning text; other exception types are not caught here.
            pages =
                PageRange.Parse(
                    RangeBox.Text,
                    _pageCount);
            message = string.Empty;

            return true;
        }
        catch (FormatException exception)
        {
            pages = [];
            message = exception.Message;

            return false;
        }
    }

    private void TryExtract()
    {
        // Parsing again instead of trusting the preview means that Enter on invalid text does
        // nothing, even though only the button is disabled.
        if (!TryParse(out IReadOnlyList<int> pages, out _))
        {
            return;
        }

        SelectedPages = pages;
        // Setting DialogResult closes a window shown with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }
}
