namespace ExplorerNative;

internal sealed partial class DriveSizeIndex
{
    /// <summary>
    /// Brings the list up to date: the saved copy first, a whole listing when there is nothing
    /// to follow on from, otherwise the changes since the bookmark.
    /// </summary>
    private async Task RefreshCore(DriveClient client, CancellationToken token, bool justBuilt = false)
    {
        TryLoad();
        string changes;
        int generation;
        lock (_gate)
        {
            if (!_built || _changes == null) changes = null;
            else changes = _changes;
            generation = _generation;
        }
        if (changes == null)
        {
            try { await RebuildAsync(client, token).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
            {
                lock (_gate) _failedAt = Environment.TickCount64;
                Say($"sizes: {DriveName} could not be listed: {ex.Message}");
                throw;
            }
            return;
        }

        try
        {
            int applied = 0;
            string next = changes;
            while (true)
            {
                var (found, more, newStart) = await client.ChangesPage(next, _driveId, token).ConfigureAwait(false);
                lock (_gate)
                {
                    foreach (var (id, item) in found)
                    {
                        // A change to the root itself is not an item to count.
                        if (id == _rootId) continue;
                        if (item is null) _items.Remove(id);
                        else _items[id] = item;
                        applied++;
                    }
                    if (found.Count > 0) { _totals = null; _unsaved = true; }
                }
                if (more != null) { next = more; continue; }
                lock (_gate)
                {
                    // Another refresh that started after an expiry has the newer word on the bookmark.
                    if (_generation == generation || _changes == changes) _changes = newStart ?? next;
                    if (newStart != null && newStart != changes) _unsaved = true;
                    _checkedAt = Environment.TickCount64;
                }
                break;
            }
            if (applied > 0 || justBuilt) Say($"sizes: {DriveName} took {applied} changes");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
        {
            lock (_gate) _failedAt = Environment.TickCount64;
            Say($"sizes: {DriveName} changes could not be read: {ex.Message}");
            throw;
        }
        SaveIfDue(justBuilt);
    }
}
