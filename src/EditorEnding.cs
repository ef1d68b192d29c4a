namespace ExplorerNative;

static class EditorEnding {
    /// <summary>
    /// Whether a person must answer before the program ends, and how to
    /// ask. Null means close without asking.
    /// </summary>
    /// <remarks>
    /// A save still running is always a reason to ask. Among the editors
    /// with unsaved changes, a single editor is named and several are
    /// counted.
    /// </remarks>
    public static (string Sentence, bool Busy)? QuestionFor(
            IReadOnlyList<(string Name, bool Dirty, bool Busy)> editors,
            string verb) {
        // A busy save wins over any dirty count, and the first busy editor found is named.
        foreach (var e in editors)
            if (e.Busy) return ("The audio editor is still saving " + e.Name
                + ". Wait for it to finish, or cancel it in its window.",
                true);
        var dirty = editors.Where(e => e.Dirty).ToList();
        if (dirty.Count == 0) return null;
        // Busy is false for unsaved changes, letting the caller offer to close anyway.
        return (dirty.Count == 1
                ? $"Your changes to {dirty[0].Name} in the audio editor"
                    + $" have not been saved. {verb} anyway and lose them?"
                : $"{dirty.Count} audio editors have changes that have not"
                    + $" been saved. {verb} anyway and lose them?", false);
    }
}
