/*
 * Keeps applied page edits in order, plus a redo stack of undone ones. Undo moves the last applied
 * edit onto the stack and Redo moves it back.
 */
namespace Xpdf.Core.Editing;

public sealed class EditHistory
{
    private readonly List<PageEditOperation> _operations = [];
    private readonly Stack<PageEditOperation> _redoOperations = [];

    public IReadOnlyList<PageEditOperation> Operations => _operations;
    public bool CanUndo => _operations.Count > 0;
    public bool CanRedo => _redoOperations.Count > 0;
    public bool HasChanges => _operations.Count > 0;

    public void Add(PageEditOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        if (operation.PageNumber < 1)
            throw new ArgumentOutOfRangeException(nameof(operation), "페이지 번호는 1 이상이어야 합니다.");
        _operations.Add(operation);
        // A new edit starts a fresh branch, so anything previously undone can no longer be redone.
        _redoOperations.Clear();
    }
    public PageEditOperation Undo()
    {
        if (!CanUndo)
            throw new InvalidOperationException("취소할 작업이 없습니다.");
        // Undo takes from the end of the list, so edits are undone newest first, and Redo pops the
        // most recently undone one.
        var operation = _operations[^1];
        _operations.RemoveAt(_operations.Count - 1);
        _redoOperations.Push(operation);
        return operation;
    }

    public PageEditOperation Redo()
    {
        if (!CanRedo)
            throw new InvalidOperationException("다시 실행할 작업이 없습니다.");
        var operation = _redoOperations.Pop();
        _operations.Add(operation);
        return operation;
    }

    public void Clear()
    {
        _operations.Clear();
        _redoOperations.Clear();
    }
}
