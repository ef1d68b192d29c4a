/*
 * Shows a fixed, centred dialog listing the lines from BuiltInShortcuts in a list box, with one OK
 * button that Enter and Escape both trigger. The list's key handler copies the selected line on
 * Ctrl+C and jumps between heading lines on Ctrl+Up and Ctrl+Down. Results of both actions are
 * announced through Speech unless MaySpeak is false.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ExplorerNative
{
    /// <summary>Every shortcut the program answers, one per line, ready to copy.</summary>
    internal sealed class KeyboardShortcutsForm : Form
    {
        private readonly ListBox _lines;

        public KeyboardShortcutsForm(bool twoTabs = true)
        {
            Text = "Keyboard shortcuts";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = SystemFonts.MessageBoxFont;

            _lines = new ListBox
            {
                Dock = DockStyle.Fill,
                HorizontalScrollbar = true,
                IntegralHeight = false,
                AccessibleName = "Keyboard shortcuts",
                TabIndex = 0,
            };
            _lines.Items.AddRange(BuiltInShortcuts.Lines(twoTabs).ToArray());
            // Setting index 0 throws on an empty list, so Lines must return at least one line.
            _lines.SelectedIndex = 0;

            // Ctrl+C copies the selected line; Ctrl+Up and Ctrl+Down jump between sections.
            _lines.KeyDown += OnListKeyDown;

            var closeButton = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, TabIndex = 1 };
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Padding = new Padding(8),
            };
            panel.Controls.Add(closeButton);
            // The Fill list is added before the Bottom panel, so the panel is docked first and the
            // list takes the remaining space.
            Controls.Add(_lines);
            Controls.Add(panel);
            AcceptButton = closeButton;
            CancelButton = closeButton;

            // The size scales with the font: 60 widths of "M" by 22 line heights, at least 640 by
            // 420. For example, with M at 9 by 15 pixels the list area stays 640 by 420, plus the
            // panel height.
            var m = TextRenderer.MeasureText("M", Font);
            ClientSize = new Size(Math.Max(640, m.Width * 60), Math.Max(420, m.Height * 22) + panel.PreferredSize.Height);
            // The list gets focus on show, so arrow keys work without tabbing.
            Shown += (_, _) => _lines.Focus();
        }

        /// <summary>
        /// When false, Speak does nothing, so copying and jumping stay silent.
        /// </summary>
        internal bool MaySpeak { get; init; } = true;

        private void OnListKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.C)
            {
                // SuppressKeyPress keeps the list box from treating the key as its own input.
                e.Handled = e.SuppressKeyPress = true;
                if (_lines.SelectedItem is string line)
                {
                    try
                    {
                        Clipboard.SetText(line);
                        Speak("Copied");
                    }
                    catch
                    {
                        Speak("Could not copy, another application is holding the clipboard");
                    }
                }
                return;
            }
            if (!e.Control || (e.KeyCode != Keys.Down && e.KeyCode != Keys.Up)) return;
            e.Handled = e.SuppressKeyPress = true;
            var step = e.KeyCode == Keys.Down ? 1 : -1;
            for (var i = _lines.SelectedIndex + step; i >= 0 && i < _lines.Items.Count; i += step)
            {
                if (BuiltInShortcuts.IsHeading((string)_lines.Items[i]))
                {
                    _lines.SelectedIndex = i;
                    return;
                }
            }
            Speak(step > 0 ? "This is the last section" : "This is the first section");
        }

        private void Speak(string text)
        {
            if (!MaySpeak) return;
            // Speech errors are swallowed so an announcement can't break key handling.
            try { Speech.Speak(text, true); } catch { }
        }
    }
}
