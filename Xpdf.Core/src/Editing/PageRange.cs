/*
 * Turns a comma-separated page list such as "1-3, 5" into page numbers from 1 to pageCount. Pages
 * come out in first-mentioned order without duplicates, and empty, unreadable or out-of-range
 * input throws FormatException.
 */
using System.Globalization;

namespace Xpdf.Core.Editing;

public static class PageRange
{
    public static IReadOnlyList<int> Parse(string? text, int pageCount)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(pageCount, 1);
        if (string.IsNullOrWhiteSpace(text))
            throw new FormatException("추출할 페이지를 입력하세요. 예: 1-3, 5");
        var pages = new List<int>();
        var seen = new HashSet<int>();
        foreach (string rawPart in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            string part = rawPart.Trim();
            if (part.Length == 0) continue;
            int dash = part.IndexOf('-');
            int start, end;
            if (dash < 0)
            {
                start = end = ParseNumber(part, pageCount);
            }
            else
            {
                string startText = part[..dash].Trim();
                string endText = part[(dash + 1)..].Trim();
                // An open start or end means the first or last page, so a lone "-" selects every
                // page, and reversed ranges are swapped. With 6 pages, "1-3, 2, 5-" gives 1, 2, 3,
                // 5, 6.
                start = startText.Length == 0 ? 1 : ParseNumber(startText, pageCount);
                end = endText.Length == 0 ? pageCount : ParseNumber(endText, pageCount);
                if (start > end) (start, end) = (end, start);
            }
            for (int page = start; page <= end; page++)
            {
                if (seen.Add(page)) pages.Add(page);
            }
        }
        if (pages.Count == 0)
            throw new FormatException("추출할 페이지를 입력하세요. 예: 1-3, 5");
        return pages;
    }

    private static int ParseNumber(string text, int pageCount)
    {
        // NumberStyles.None accepts only digits, so signs, decimals or a second dash as in "1-2-3"
        // fail here.
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int value))
            throw new FormatException("페이지 번호로 읽을 수 없습니다: " + text);
        if (value < 1 || value > pageCount)
            throw new FormatException($"문서에 없는 페이지입니다: {value}. 1부터 {pageCount}까지 입력하세요.");
        return value;
    }
}
