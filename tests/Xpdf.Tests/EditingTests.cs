/*
 * Unit tests for the edit history, for the plan that resolves operations into page order and
 * rotations, and for the page-range parser, each on small hand-traced inputs.
 */
using Xpdf.Core.Editing;

namespace Xpdf.Tests;

public sealed class EditingTests
{
    private static readonly PageEditOperation Rotate1 = new(PageEditKind.RotateClockwise, 1);
    private static readonly PageEditOperation Delete2 = new(PageEditKind.Delete, 2);

    [Fact]
    public void EditHistory_UndoesAndRedoes_AndANewEditClearsRedo()
    {
        var history = new EditHistory();
        history.Add(Rotate1);
        history.Add(Delete2);

        Assert.Equal(Delete2, history.Undo());
        Assert.True(history.CanRedo);
        Assert.Equal(Delete2, history.Redo());
        Assert.Equal([Rotate1, Delete2], history.Operations);

        // Adding after an undo drops the undone Delete2, so nothing remains to redo and Redo
        // throws.
        history.Undo();
        history.Add(new PageEditOperation(PageEditKind.MoveLater, 1));
        Assert.False(history.CanRedo);
        Assert.Throws<InvalidOperationException>(() => history.Redo());
    }

    [Fact]
    public void PageEditPlan_MovesPastDeletedNeighbours_AndSelectsTheNearestRemainingPage()
    {
        // Trace: page 1 turns 90, page 2 is deleted, page 1 moves later past deleted 2 and kept 3,
        // and page 3 turns to 270; kept output is [3, 1], so page 1 becomes output page 2.
        var plan = PageEditPlan.Resolve(3,
            [Rotate1, Delete2, new(PageEditKind.MoveLater, 1), new(PageEditKind.RotateCounterClockwise, 3)]);

        Assert.Equal([3, 2, 1], plan.Order);
        Assert.Equal([new PageEditPlanEntry(3, 270), new PageEditPlanEntry(1, 90)], plan.RemainingPages);
        Assert.Null(plan.OutputPageNumber(2));
        Assert.Equal(2, plan.OutputPageNumber(1));
        Assert.Equal(1, plan.FindSelectablePage(2));

        var lastDeleted = PageEditPlan.Resolve(3, [new(PageEditKind.Delete, 3)]);
        Assert.Equal(2, lastDeleted.FindSelectablePage(3));
    }

    [Fact]
    public void PageEditPlan_RefusesAnEditAfterTheSamePagesDeletion()
    {
        // An edit to a page already deleted, and a page beyond the count, are both refused.
        Assert.Throws<InvalidOperationException>(() =>
            PageEditPlan.Resolve(3, [Delete2, new(PageEditKind.RotateClockwise, 2)]));
        Assert.Throws<InvalidOperationException>(() =>
            PageEditPlan.Resolve(3, [new(PageEditKind.Delete, 4)]));
    }

    [Fact]
    public void PageRange_ReadsListsAndOpenRanges_AndRefusesEmptyOutOfRangeAndUnreadableText()
    {
        // Pages keep first-appearance order and repeats are dropped; an open range runs to the
        // page count.
        Assert.Equal([5, 1, 2, 3], PageRange.Parse("5, 1-3, 2", 6));
        Assert.Equal([4, 5, 6], PageRange.Parse("4-", 6));
        Assert.Throws<FormatException>(() => PageRange.Parse(" , ", 6));
        Assert.Throws<FormatException>(() => PageRange.Parse("7", 6));
        Assert.Throws<FormatException>(() => PageRange.Parse("1-2-3", 6));
    }
}
