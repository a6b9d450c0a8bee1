/*
 * Describes single page edits and replays a list of them against the original page count into a
 * plan. The plan records which source pages are deleted, how far each is rotated and in what order
 * they appear. Resolve walks the operations once in order, checking each against the page range
 * and the deletions seen so far. The resulting arrays are indexed by source page number minus one,
 * and the plan's queries map source pages to output positions or pick a nearby surviving page.
 */
namespace Xpdf.Core.Editing;

public enum PageEditKind
{
    RotateCounterClockwise,
    RotateClockwise,
    Delete,
    MoveEarlier,
    MoveLater
}

/// <summary>
/// Resolve reads PageNumber as a source page number, not a current position, so it still names the
/// same page after earlier moves.
/// </summary>
public sealed record PageEditOperation(PageEditKind Kind, int PageNumber)
{
    public string Description => Kind switch
    {
        PageEditKind.RotateCounterClockwise => $"페이지 {PageNumber} · 왼쪽으로 90° 회전",
        PageEditKind.RotateClockwise => $"페이지 {PageNumber} · 오른쪽으로 90° 회전",
        PageEditKind.Delete => $"페이지 {PageNumber} · 삭제",
        PageEditKind.MoveEarlier => $"페이지 {PageNumber} · 앞으로 이동",
        PageEditKind.MoveLater => $"페이지 {PageNumber} · 뒤로 이동",
        _ => throw new InvalidOperationException("알 수 없는 페이지 편집 작업입니다.")
    };
}

public sealed record PageEditPlanEntry(int SourcePageNumber, int RotationDelta);

/// <summary>
/// 원본 PDF에는 쓰지 않는 순수 페이지 편집 계획이다. 회전과 삭제는 작업별 시간순으로 적용한다.
/// </summary>
public sealed class PageEditPlan
{
    private readonly bool[] _deleted;
    private readonly int[] _rotationDelta;
    private readonly int[] _order;

    private PageEditPlan(bool[] deleted, int[] rotationDelta, int[] order)
    {
        _deleted = deleted;
        _rotationDelta = rotationDelta;
        _order = order;
        // Lists surviving pages in their final order with their rotation. For 3 pages with page 2
        // deleted and then page 1 moved later, the order is [3, 2, 1] and this yields pages 3 and
        // 1.
        RemainingPages = order.Where(pageNumber => !deleted[pageNumber - 1])
            .Select(pageNumber => new PageEditPlanEntry(pageNumber, rotationDelta[pageNumber - 1]))
            .ToArray();
    }

    public int SourcePageCount => _deleted.Length;
    public IReadOnlyList<PageEditPlanEntry> RemainingPages { get; }
    public IReadOnlyList<int> Order => _order;
    public bool IsDeleted(int sourcePageNumber) => _deleted[ToIndex(sourcePageNumber)];
    public int RotationDelta(int sourcePageNumber) => _rotationDelta[ToIndex(sourcePageNumber)];

    public int? OutputPageNumber(int sourcePageNumber)
    {
        ToIndex(sourcePageNumber);
        if (_deleted[sourcePageNumber - 1]) return null;
        // Counts only undeleted pages in final order, so in the example above source page 1
        // becomes output page 2.
        int output = 0;
        foreach (int candidate in _order)
        {
            if (_deleted[candidate - 1]) continue;
            output++;
            if (candidate == sourcePageNumber) return output;
        }
        return null;
    }

    public int? FindSelectablePage(int preferredSourcePageNumber)
    {
        if (_order.Length == 0) return null;
        // The preferred page is clamped into the source range. The search then goes forward in
        // final order from its position and, failing that, backward, skipping deleted pages, so
        // null means every page is deleted.
        int preferred = Math.Clamp(preferredSourcePageNumber, 1, _deleted.Length);
        int orderIndex = Array.IndexOf(_order, preferred);
        if (orderIndex < 0) orderIndex = 0;
        for (int i = orderIndex; i < _order.Length; i++)
        {
            if (!_deleted[_order[i] - 1]) return _order[i];
        }
        for (int i = orderIndex - 1; i >= 0; i--)
        {
            if (!_deleted[_order[i] - 1]) return _order[i];
        }
        return null;
    }

    public static PageEditPlan Resolve(int sourcePageCount, IReadOnlyList<PageEditOperation> operations)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(sourcePageCount, 1);
        ArgumentNullException.ThrowIfNull(operations);
        bool[] deleted = new bool[sourcePageCount];
        int[] rotation = new int[sourcePageCount];
        int[] order = Enumerable.Range(1, sourcePageCount).ToArray();
        foreach (var operation in operations)
        {
            ArgumentNullException.ThrowIfNull(operation);
            if (operation.PageNumber < 1 || operation.PageNumber > sourcePageCount)
                throw new InvalidOperationException($"페이지 {operation.PageNumber}은(는) 문서에 없어 편집할 수 없습니다.");
            int index = operation.PageNumber - 1;
            // Once a page is marked for deletion, any later operation on it is refused, which also
            // keeps Swap from moving a deleted page.
            if (deleted[index])
                throw new InvalidOperationException($"삭제 예정인 페이지 {operation.PageNumber}은(는) 다시 편집할 수 없습니다.");
            switch (operation.Kind)
            {
                case PageEditKind.RotateCounterClockwise:
                    // Rotation accumulates per source page in quarter turns and stays within 0 to
                    // 359. Three counterclockwise turns give 270, then 180, then 90.
                    rotation[index] = NormalizeRotation(rotation[index] - 90);
                    break;
                case PageEditKind.RotateClockwise:
                    rotation[index] = NormalizeRotation(rotation[index] + 90);
                    break;
                case PageEditKind.Delete:
                    deleted[index] = true;
                    break;
                case PageEditKind.MoveEarlier:
                    Swap(order, deleted, operation.PageNumber, direction: -1);
                    break;
                case PageEditKind.MoveLater:
                    Swap(order, deleted, operation.PageNumber, direction: 1);
                    break;
                default:
                    throw new InvalidOperationException("지원하지 않는 편집 작업입니다.");
            }
        }
        return new PageEditPlan(deleted, rotation, order);
    }

    private static void Swap(int[] order, bool[] deleted, int sourcePageNumber, int direction)
    {
        int currentOrderIndex = Array.IndexOf(order, sourcePageNumber);
        if (currentOrderIndex < 0) return;
        int targetOrderIndex = currentOrderIndex + direction;
        // Steps past deleted neighbours so a move lands beside the nearest surviving page. With
        // pages [1, 2, 3] and page 2 deleted, moving page 1 later swaps it with page 3. At either
        // end there is nothing to swap with, and the order is left unchanged.
        while (targetOrderIndex >= 0 && targetOrderIndex < order.Length &&
            deleted[order[targetOrderIndex] - 1])
        {
            targetOrderIndex += direction;
        }
        if (targetOrderIndex < 0 || targetOrderIndex >= order.Length) return;
        (order[currentOrderIndex], order[targetOrderIndex]) =
            (order[targetOrderIndex], order[currentOrderIndex]);
    }

    /// <summary>
    /// Maps any integer into 0 to 359, including negatives, because the C# remainder keeps the sign
    /// of the dividend. For example, -90 gives 270.
    /// </summary>
    public static int NormalizeRotation(int rotation) => ((rotation % 360) + 360) % 360;

    private int ToIndex(int sourcePageNumber)
    {
        if (sourcePageNumber < 1 || sourcePageNumber > _deleted.Length)
            throw new ArgumentOutOfRangeException(nameof(sourcePageNumber), "원본 문서에 없는 페이지 번호입니다.");
        return sourcePageNumber - 1;
    }
}
