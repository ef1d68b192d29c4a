/*
 * A dialog that works on its own copy of the favourites list. Fill rebuilds the list box from that
 * copy with shortcut numbers and labels. Move swaps neighbours and Remove deletes an entry, and
 * each then refills the box and hands a further copy to Changed. Go records the selected folder in
 * GoTo and closes with OK.
 */
namespace ExplorerNative;

/// <summary>
/// Organise favourites: the list in shortcut order, to move up and down, remove, or go to. Each
/// change is handed to <see cref="Changed"/> at once.
/// </summary>
internal sealed class FavouritesForm : Form
{
    private readonly List<string> _favourites;
    private readonly ListBox _list = new() { IntegralHeight = false, AccessibleName = "Favourites" };

    /// <summary>The new list, after every move or removal.</summary>
    public Action<List<string>>? Changed { get; set; }

    /// <summary>The folder chosen with Go to, when the dialog closes with OK.</summary>
    public string? GoTo { get; private set; }

    public FavouritesForm(List<string> favourites)
    {
        // A copy, so moves here do not change the list the caller passed in.
        _favourites = [.. favourites];
        Text = "Organise favourites";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(560, 300);

        _list.SetBounds(12, 12, 420, 276);
        var go = new Button { Text = "&Go to", Location = new Point(444, 12), Width = 104 };
        var up = new Button { Text = "Move &up", Location = new Point(444, 48), Width = 104 };
        var down = new Button { Text = "Move &down", Location = new Point(444, 84), Width = 104 };
        var remove = new Button { Text = "&Remove", Location = new Point(444, 120), Width = 104 };
        var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(444, 264), Width = 104 };
        // Makes Escape close the dialog as Cancel, leaving GoTo null.
        CancelButton = close;
        Controls.AddRange([_list, go, up, down, remove, close]);

        go.Click += (_, _) => Go();
        up.Click += (_, _) => Move(-1);
        down.Click += (_, _) => Move(1);
        remove.Click += (_, _) => Remove();
        _list.DoubleClick += (_, _) => Go();
        // Enter goes, Delete removes, Alt+Up and Alt+Down move, and each of these keys is marked
        // handled.
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { Go(); e.Handled = true; }
            else if (e.KeyCode == Keys.Delete) { Remove(); e.Handled = true; }
            else if (e.Alt && e.KeyCode is Keys.Up or Keys.Down) { Move(e.KeyCode == Keys.Up ? -1 : 1); e.Handled = true; }
        };
        Fill(0);
    }

    private void Fill(int select)
    {
        _list.Items.Clear();
        for (int i = 0; i < _favourites.Count; i++)
            _list.Items.Add($"{i + 1}. {Favourites.Label(_favourites, i)} ({_favourites[i]})");
        // Clamping keeps a selection when the last row was removed by moving it to the new last
        // row; an empty list has none.
        if (_list.Items.Count > 0) _list.SelectedIndex = Math.Clamp(select, 0, _list.Items.Count - 1);
    }

    private void Go()
    {
        if (_list.SelectedIndex < 0) return;
        GoTo = _favourites[_list.SelectedIndex];
        // Setting DialogResult on a modal dialog closes it.
        DialogResult = DialogResult.OK;
    }

    private void Move(int by)
    {
        int at = _list.SelectedIndex, to = at + by;
        // Nothing happens with no selection or when the move would go past either end.
        if (at < 0 || to < 0 || to >= _favourites.Count) return;
        (_favourites[at], _favourites[to]) = (_favourites[to], _favourites[at]);
        Fill(to);
        // A fresh copy each time, so the receiver's list does not change with later moves.
        Changed?.Invoke([.. _favourites]);
    }

    private void Remove()
    {
        int at = _list.SelectedIndex;
        if (at < 0) return;
        _favourites.RemoveAt(at);
        // Selects the row that took the removed one's place, or the one above when the last row
        // was removed.
        Fill(at);
        Changed?.Invoke([.. _favourites]);
    }
}
