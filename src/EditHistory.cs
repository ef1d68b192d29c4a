namespace ExplorerNative;

/// <summary>
/// Undo and redo over one EditList, and what makes the source safe.
/// </summary>
/// <remarks>
/// Every entry is one EditList and the label says what changed between
/// it and the state before. Because an EditList is immutable, undo is
/// handing back the old reference and the source file is never written.
/// "Unsaved" is an identity test - the saved state is the one value
/// recorded at open and again when marked saved - so undoing back to
/// where you opened correctly reads as unchanged even though the
/// timeline went somewhere and returned.
/// </remarks>
sealed class EditHistory(EditList start) {
    EditList _saved = start;
    readonly List<(EditList State, string Label)> _undo = [];
    readonly List<(EditList State, string Label)> _redo = [];

    public EditList Current { get; private set; } = start;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    /// <summary>
    /// Reference identity, not value equality: an edit that rebuilds an equal list still counts as
    /// unsaved.
    /// </summary>
    public bool Unsaved => !ReferenceEquals(Current, _saved);

    public void MarkSaved() => _saved = Current;

    public bool Apply(EditList next, string what) {
        // The same reference means no change, so no history entry and the redo list survives.
        if (ReferenceEquals(next, Current)) return false;
        _undo.Add((Current, what));
        // A new edit after undo discards the redo branch.
        _redo.Clear();
        Current = next;
        return true;
    }

    public string? Undo() {
        if (_undo.Count == 0) return null;
        var (state, what) = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // The label travels with the step, so redo reports the same words undo did.
        _redo.Add((Current, what));
        Current = state;
        return what;
    }

    public string? Redo() {
        if (_redo.Count == 0) return null;
        var (state, what) = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        _undo.Add((Current, what));
        Current = state;
        return what;
    }
}
