namespace RevitBoard.Board;

/// <summary>
/// Snapshot-based undo/redo history. Each entry is a copy of the board
/// document. Bounded so a long session cannot grow without limit.
/// </summary>
public sealed class UndoStack
{
    /// <summary>
    /// Once more than 200 snapshots are held, the oldest is dropped, so undo cannot go past that
    /// depth.
    /// </summary>
    private const int Limit = 200;

    private readonly LinkedList<string> history = new();
    private readonly Stack<string> redo = new();

    public bool CanUndo { get { return history.Count > 0; } }

    public bool CanRedo { get { return redo.Count > 0; } }

    /// <summary>Records the document as it was before a change was applied.</summary>
    public void Push(string before)
    {
        history.AddLast(before);
        if (history.Count > Limit)
        {
            history.RemoveFirst();
        }
        // A new change makes the redo branch invalid.
        redo.Clear();
    }

    /// <summary>
    /// Removes the most recently pushed entry without touching redo. Used when
    /// a change turned out to be a no-op.
    /// </summary>
    public void DiscardLast()
    {
        // Does nothing on an empty history, and redo is left as it is.
        if (history.Count > 0)
        {
            history.RemoveLast();
        }
    }

    /// <summary>
    /// The caller must check CanUndo first, because Last is null on an empty history. The current
    /// document moves onto redo.
    /// </summary>
    public string Undo(string current)
    {
        var previous = history.Last.Value;
        history.RemoveLast();
        redo.Push(current);
        return previous;
    }

    /// <summary>
    /// The caller must check CanRedo first, because Pop throws on an empty stack. Entries added
    /// here do not re-check the limit.
    /// </summary>
    public string Redo(string current)
    {
        history.AddLast(current);
        return redo.Pop();
    }

    public void Clear()
    {
        history.Clear();
        redo.Clear();
    }
}
