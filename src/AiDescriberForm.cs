/*
 * Runs a conversation with an AI provider about one picture. When the form is shown it starts a
 * background price lookup and reads and prepares the picture through the supplied read delegate,
 * then sends an opening question. AskAsync sends the earlier turns plus the new question with the
 * picture, so the model sees the whole conversation. Answers and problems are split into one
 * ConversationList row per line, and that list sizes and paints each row itself. A _busy flag
 * turns away a second question while one is waiting, _retry holds the question to send again after
 * a failure, and _closing cancels outstanding work on close. Every announcement passes through
 * Say, which records it, raises a toast and may speak it.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ExplorerNative;

// Ask a question about a picture: the picture on the left, the conversation beside
// it and a prompt below. The model's answers are read into the conversation and
// spoken, and can be explored with Up and Down afterwards. Enter sends (no Ctrl
// needed); the conversation is forgotten when this closes.
sealed class AiDescriberForm : Form
{
    // ---- reading the conversation -------------------------------------------------
    // Every line is its own item, so the person hears the sender and the first line
    // of the answer, and reads the rest by moving on. Lines are measured to fit the
    // width, so long answers wrap at the edge rather than running off it.
    sealed class ConversationList : ListBox
    {
        /// <summary>
        /// Accent and Muted colour the sender headings and the pending row. Plain is set in high
        /// contrast and switches drawing to system highlight colours and a focus rectangle.
        /// </summary>
        public Color Accent = SystemColors.Highlight;
        public Color Muted = SystemColors.GrayText;
        public bool Plain;
        /// <summary>
        /// The client width the rows were last remeasured for. OnSizeChanged compares against it so
        /// that small width changes don't remeasure every row.
        /// </summary>
        int _measuredWidth;

        /// <summary>
        /// Measuring and drawing share these flags so the measured height matches the wrapped text
        /// that is drawn. NoPrefix keeps an ampersand in an answer from becoming a mnemonic
        /// underline.
        /// </summary>
        const TextFormatFlags Wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;

        public ConversationList()
        {
            // With OwnerDrawVariable the list asks OnMeasureItem for each row's height and
            // OnDrawItem to paint it, so rows can differ in height.
            DrawMode = DrawMode.OwnerDrawVariable;
            DoubleBuffered = true;
        }

        // An InvalidOperationException while the handle is being destroyed is ignored.
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0002)   // WM_DESTROY
            {
                try { base.WndProc(ref m); } catch (InvalidOperationException) { }
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnMeasureItem(MeasureItemEventArgs e)
        {
            // Rows are measured 24 pixels narrower than the client area, a little more than the 20
            // pixels taken off when drawing, so the measured wrap fits. The floor of 80 keeps a
            // very narrow list measurable.
            int width = Math.Max(80, ClientSize.Width - 24);
            if (e.Index < 0 || e.Index >= Items.Count || Items[e.Index] is not Line l)
            {
                // Anything that isn't a Line gets one text line plus padding.
                e.ItemHeight = Font.Height + 12;
                return;
            }
            Size s = TextRenderer.MeasureText(e.Graphics, l.Text, Font, new Size(width, int.MaxValue), Wrap);
            // Only the first row of a message carries the sender heading, which adds a font height
            // plus 2 pixels. The pending row never has one.
            int who = l.First && !l.Pending ? Font.Height + 2 : 0;
            // The 12 pixels cover the 6-pixel top inset and the bottom padding. Heights are
            // clamped to 255, the largest a list box row can be, and text beyond that is cut off
            // by the ellipsis flag when drawn.
            e.ItemHeight = Math.Min(255, s.Height + who + 12);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= Items.Count || Items[e.Index] is not Line l) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            Rectangle r = e.Bounds;
            // In high contrast the selection uses the system highlight. Otherwise the background
            // is lightened by 28 in red and green and by 34 in blue, each capped at 255, so
            // (33,33,45) becomes (61,61,79).
            using (var back = new SolidBrush(!selected ? BackColor
                : (Plain ? SystemColors.Highlight : Color.FromArgb(Math.Min(255, BackColor.R + 28), Math.Min(255, BackColor.G + 28), Math.Min(255, BackColor.B + 34)))))
                e.Graphics.FillRectangle(back, r);
            // Outside high contrast, a 3-pixel accent bar on the left edge marks the selected row.
            if (selected && !Plain)
                using (var rule = new SolidBrush(Accent)) e.Graphics.FillRectangle(rule, r.X, r.Y, 3, r.Height);

            // In high contrast, selected text uses HighlightText so it stays readable on the
            // Highlight background.
            Color fore = Plain && selected ? SystemColors.HighlightText : ForeColor;
            // Text sits 10 pixels in from each side and 6 from the top, inside the height measured
            // above.
            var at = new Rectangle(r.X + 10, r.Y + 6, r.Width - 20, r.Height - 8);
            // The pending row is drawn in italic in the muted colour, without a heading, which
            // matches how it was measured.
            if (l.Pending)
            {
                using var thinking = new Font(Font, FontStyle.Italic);
                TextRenderer.DrawText(e.Graphics, l.Text, thinking, at, Plain ? fore : Muted,
                    Wrap | TextFormatFlags.EndEllipsis);
                return;
            }
            if (l.First)
            {
                using var who = new Font(Font, FontStyle.Bold);
                // "You" is muted, "Problem" is a fixed red and the model's name uses the provider
                // accent. High contrast uses the ordinary text colour for every sender.
                Color colour = Plain ? fore
                    : l.Who == "You" ? Muted : l.Who == "Problem" ? Color.FromArgb(240, 120, 120) : Accent;
                TextRenderer.DrawText(e.Graphics, l.Who, who,
                    new Rectangle(at.X, at.Y, at.Width, Font.Height + 2), colour,
                    TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                // The body moves down by the heading height. Math.Max keeps its rectangle at least
                // 1 pixel tall.
                at = new Rectangle(at.X, at.Y + Font.Height + 2, at.Width, Math.Max(1, at.Height - Font.Height - 2));
            }
            TextRenderer.DrawText(e.Graphics, l.Text, Font, at, fore,
                Wrap | TextFormatFlags.EndEllipsis);
            // The focus rectangle is drawn only in high contrast, where the selection has no
            // accent bar.
            if ((e.State & DrawItemState.Focus) != 0 && Plain) e.DrawFocusRectangle();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Nothing is done before the handle exists, because SendMessage needs it. Width
            // changes under 12 pixels are also skipped.
            if (!IsHandleCreated || Math.Abs(ClientSize.Width - _measuredWidth) < 12) return;
            _measuredWidth = ClientSize.Width;
            // Lines are only measured as they come into view, so when the window has been
            // resized the rest still have their old heights. Measure them all now, at the
            // width they will actually have.
            if (Items.Count == 0) return;
            // BeginUpdate holds off redrawing while the heights are set. The finally repaints
            // once, even if measuring throws part way through.
            BeginUpdate();
            try
            {
                using Graphics g = CreateGraphics();
                for (int i = 0; i < Items.Count; i++)
                {
                    // Each row is measured by calling OnMeasureItem directly, and LB_SETITEMHEIGHT
                    // then writes the result into the native list box for row i.
                    var args = new MeasureItemEventArgs(g, i, ItemHeight);
                    OnMeasureItem(args);
                    SendMessage(Handle, LB_SETITEMHEIGHT, i, args.ItemHeight);
                }
            }
            catch { /* the widths will be measured as the lines come into view, as before */ }
            finally { EndUpdate(); Invalidate(); }
        }

        const int LB_SETITEMHEIGHT = 0x01A0;
        [DllImport("user32.dll", EntryPoint = "SendMessage")] static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);
    }

    /// <summary>
    /// One displayed row, holding one line of a message. First marks the row that carries the
    /// sender heading and Pending marks the temporary waiting row. ToString gives the text used
    /// when several rows are copied, with the sender prefixed on first rows only.
    /// </summary>
    sealed class Line
    {
        public string Who = "", Text = "";
        public bool First, Pending;
        public override string ToString() => First ? Who + ": " + Text : Text;
    }

    readonly Settings _settings;
    readonly AiProvider _provider;
    readonly string _key;
    string _model;
    readonly string _fileName;
    readonly Func<CancellationToken, Task<byte[]>> _read;
    readonly string? _localPath;
    readonly string _speaker;
    readonly ConversationList _list = new();
    readonly TextBox _input = new(), _cost = new();
    readonly PictureBox _preview = new();
    readonly Label _state = new();
    /// <summary>
    /// _turns holds the question and answer pairs that are sent with every request, and gains a
    /// pair only when a reply arrives. _transcript keeps every whole message, including problems,
    /// for the copied transcript.
    /// </summary>
    readonly List<AiTurn> _turns = new();
    readonly List<(string, string)> _transcript = new();
    /// <summary>
    /// Cancelled when the form starts closing. Its token goes to the price lookup, the picture read
    /// and each request.
    /// </summary>
    readonly CancellationTokenSource _closing = new();
    Image? _shownPicture;
    AiPicture? _picture;
    /// <summary>
    /// The question that Enter on an empty prompt sends again. It is set when a load or request
    /// fails and cleared once a request starts.
    /// </summary>
    string? _retry;
    /// <summary>
    /// _saidLooking records that the loading step already announced the picture, so the opening
    /// question doesn't announce it a second time.
    /// </summary>
    bool _busy, _saidLooking;
    Task<AiPrice?>? _price;     // the price of the model in use, looked up while the picture is read
    /// <summary>
    /// _spent sums the cost of every answer whose price was known. _priceUnknown turns true once
    /// any answer can't be priced. Both, with _answers, feed CostSentence.
    /// </summary>
    decimal _spent;
    bool _priceUnknown;
    int _answers;
    /// <summary>
    /// Every announcement's id and text, in order, whether or not a toast or speech followed.
    /// </summary>
    internal readonly List<(string Id, string Text)> Said = new();
    internal IReadOnlyList<AiTurn> Turns => _turns;
    internal IEnumerable<string> Lines => _list.Items.Cast<object>().Select(o => o.ToString() ?? "");
    internal TextBox Input => _input;
    internal TextBox CostBox => _cost;
    internal ListBox Conversation => _list;
    internal bool Busy => _busy;

    public AiDescriberForm(Settings settings, AiProvider provider, string key, string? model,
        string fileName, Func<CancellationToken, Task<byte[]>> read, string? localPath)
    {
        _settings = settings;
        _provider = provider;
        _key = key;
        // A null model becomes empty, and AskAsync then checks the key and picks the recommended
        // model.
        _model = model ?? "";
        _fileName = fileName;
        _read = read;
        _localPath = localPath;
        _speaker = AiDescriber.Speaker(provider, _model);

        Text = fileName + " - " + _speaker;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.Font;
        Font = new Font("Segoe UI", 10.5f);
        ClientSize = new Size(980, 640);
        MinimumSize = new Size(560, 400);

        // In high contrast none of the dark colours below are applied, and the list draws with
        // system colours.
        bool hc = SystemInformation.HighContrast;
        Color accent = provider switch
        {
            AiProvider.Claude => Color.FromArgb(217, 119, 87),     // Anthropic's terracotta
            AiProvider.Gemini => Color.FromArgb(66, 133, 244),     // Google blue
            AiProvider.OpenAI => Color.FromArgb(16, 163, 127),     // OpenAI green
            _ => Color.FromArgb(124, 112, 255),
        };
        Color scriptBack = Color.FromArgb(22, 22, 30);
        Color pictureBack = Color.FromArgb(33, 33, 45);
        Color ink = Color.FromArgb(238, 238, 244);
        Color quiet = Color.FromArgb(160, 162, 182);

        var head = new Panel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(18, 10, 18, 6) };
        var sender = new Panel { Dock = DockStyle.Left, Width = 6 };
        var title = new Label
        {
            Text = _speaker + " is describing " + fileName,
            AutoSize = false, Dock = DockStyle.Top, Height = 28, UseMnemonic = false, AutoEllipsis = true,
            Font = new Font("Segoe UI Semibold", 14f), Padding = new Padding(10, 0, 0, 0),
        };
        var modelLabel = new Label
        {
            Text = AiDescriber.Name(provider) + (_model.Length > 0 ? ", " + _model : ""),
            AutoSize = false, Dock = DockStyle.Top, Height = 20, UseMnemonic = false,
            Padding = new Padding(10, 0, 0, 0),
        };
        // Docked controls are laid out starting from the last one added. The sender bar therefore
        // takes the left edge first and the title sits above the model label.
        head.Controls.Add(modelLabel);
        head.Controls.Add(title);
        head.Controls.Add(sender);

        var left = new Panel { Dock = DockStyle.Left, Width = 320, Padding = new Padding(18, 8, 8, 12) };
        _preview.Dock = DockStyle.Fill;
        _preview.SizeMode = PictureBoxSizeMode.Zoom;
        _preview.AccessibleName = "The picture";
        _preview.AccessibleRole = AccessibleRole.Graphic;
        left.Controls.Add(_preview);

        var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 8, 18, 8) };
        _list.Dock = DockStyle.Fill;
        _list.AccessibleName = "Conversation";
        _list.IntegralHeight = false;
        // MultiExtended lets Shift and Control select several rows for copying.
        _list.SelectionMode = SelectionMode.MultiExtended;
        _list.BorderStyle = BorderStyle.None;
        _list.HorizontalScrollbar = false;
        _list.TabIndex = 0;
        // Key handlers run through Guard, so an exception becomes a Problem row instead of
        // escaping the event.
        _list.KeyDown += (_, e) => Guard(() => ListKeyDown(e));
        right.Controls.Add(_list);

        var ask = new Panel { Dock = DockStyle.Bottom, Height = 132, Padding = new Padding(18, 6, 18, 10), TabIndex = 1 };
        var askLabel = new Label
        {
            Text = "Talk to " + _speaker + ":",
            AutoSize = false, Dock = DockStyle.Top, Height = 24, UseMnemonic = false,
            Font = new Font("Segoe UI Semibold", 10.5f),
        };
        _input.Dock = DockStyle.Top;
        // A question can be at most 4000 characters.
        _input.MaxLength = 4000;
        _input.Font = new Font("Segoe UI", 12f);
        _input.AccessibleName = "Talk to " + _speaker;
        _input.PlaceholderText = "Ask anything about the picture, then press Enter";
        _input.TabIndex = 0;
        _input.KeyDown += (_, e) => Guard(() => InputKeyDown(e));
        var spacer = new Panel { Dock = DockStyle.Top, Height = 8 };
        _cost.Dock = DockStyle.Top;
        _cost.ReadOnly = true;
        // The cost box is read-only but stays in the tab order so it can be reached and read.
        _cost.TabStop = true;
        _cost.BorderStyle = BorderStyle.None;
        _cost.AccessibleName = "Cost so far";
        _cost.TabIndex = 1;
        _cost.Text = AiDescriber.CostSentence(0, false, 0);
        _state.AutoSize = false;                       // "seeing the picture ..." while it waits
        _state.Dock = DockStyle.Top;
        _state.Height = 24;
        _state.UseMnemonic = false;
        _state.AutoEllipsis = true;
        ask.Controls.Add(_state);
        ask.Controls.Add(_cost);
        ask.Controls.Add(spacer);
        ask.Controls.Add(_input);
        ask.Controls.Add(askLabel);

        // right fills the space left over after head, ask and left have taken their edges, because
        // those were added after it.
        Controls.Add(right);
        Controls.Add(left);
        Controls.Add(ask);
        Controls.Add(head);

        if (!hc)
        {
            BackColor = scriptBack;
            ForeColor = ink;
            head.BackColor = scriptBack;
            sender.BackColor = accent;
            title.ForeColor = ink;
            modelLabel.ForeColor = quiet;
            left.BackColor = scriptBack;
            _preview.BackColor = pictureBack;
            right.BackColor = scriptBack;
            _list.BackColor = pictureBack;
            _list.ForeColor = ink;
            ask.BackColor = scriptBack;
            askLabel.ForeColor = accent;
            _input.BackColor = pictureBack;
            _input.ForeColor = ink;
            _cost.BackColor = scriptBack;
            _cost.ForeColor = quiet;
            _state.ForeColor = quiet;
        }

        _list.Accent = hc ? SystemColors.Highlight : accent;
        _list.Muted = hc ? SystemColors.GrayText : quiet;
        _list.Plain = hc;

        // Work starts only once the window is visible. StartAsync catches and reports its own
        // failures.
        Shown += (_, _) => { _input.Focus(); StartAsync(); };
        // Cancelling here stops reads and requests in flight. Their continuations check IsDisposed
        // before touching controls.
        FormClosing += (_, _) => _closing.Cancel();
        // The preview is cleared before the bitmap is disposed, so the picture box is never left
        // holding a disposed image.
        FormClosed += (_, _) => { _preview.Image = null; _shownPicture?.Dispose(); };
    }

    protected override bool ProcessDialogKey(Keys keyData)
    {
        // Escape closes the window from any control in it.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessDialogKey(keyData);
    }

    void Guard(Action work)
    {
        // Any exception from the work is shown as a Problem row with a shortened message.
        try { work(); }
        catch (Exception ex) { Problem("Something went wrong: " + AiDescriber.Short(ex.Message)); }
    }

    // The price of the model in use is looked up while the picture is being read, so
    // it is there by the time the first answer lands.
    async Task StartAsync()
    {
        try
        {
            // A failed price lookup yields null. AskAsync then falls back to PriceNow.
            _price = Task.Run<AiPrice?>(async () =>
            {
                try { return await AiDescriber.PriceAsync(_provider, _model, _closing.Token); }
                catch { return null; }
            });
            bool ready = await LoadPictureAsync();
            // If the picture can't be read, the opening question waits in _retry. Enter on an
            // empty prompt then loads the picture again and asks it.
            if (!ready) { _retry = AiDescriber.FirstQuestion(_settings.AiBriefFirst); return; }
            // fromPerson is false here, so the opening question isn't shown as a "You" message and
            // its announcement doesn't interrupt speech.
            await AskAsync(AiDescriber.FirstQuestion(_settings.AiBriefFirst), false);
        }
        catch (Exception ex) { if (!IsDisposed) Problem("Something went wrong: " + AiDescriber.Short(ex.Message)); }
    }

    async Task<bool> LoadPictureAsync()
    {
        // The picture is loaded once, and later calls return at once.
        if (_picture != null) return true;
        // _busy turns Enter away during the load. The finally clears it and removes the pending
        // row whatever the outcome.
        _busy = true;
        try
        {
            // Passing false lets speech that is already playing finish.
            Say("ai.looking", _speaker + " is looking at the picture", false);
            _saidLooking = true;
            ShowPending(_speaker + " is looking at the picture…");
            CancellationToken token = _closing.Token;
            // Reading and preparing run off the UI thread, and nothing inside touches controls.
            // The outer await comes back to the form's thread.
            AiPicture picture = await Task.Run(async () =>
            {
                byte[] bytes = await _read(token).ConfigureAwait(false);
                return AiDescriber.PreparePicture(bytes, _localPath);
            }, token);
            // If the form closed during the read, the picture is dropped.
            if (IsDisposed) return false;
            _picture = picture;
            ShowPreview(picture);
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (AiException ex) { if (!IsDisposed) Problem(ex.Message); return false; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cancellation returns false silently. An AiException is shown with its own message,
            // read errors as "couldn't be read" and anything else as "couldn't be opened".
            if (!IsDisposed) Problem("The picture couldn't be read: " + AiDescriber.Short(ex.Message));
            return false;
        }
        catch (Exception ex) { if (!IsDisposed) Problem("The picture couldn't be opened: " + AiDescriber.Short(ex.Message)); return false; }
        finally { _busy = false; if (!IsDisposed) HidePending(); }
    }

    void ShowPreview(AiPicture picture)
    {
        try
        {
            // A Bitmap copy is kept, so the preview doesn't depend on the stream or the decoded
            // image, and both are disposed at the end of this block.
            using var ms = new MemoryStream(picture.Bytes, false);
            using Image original = Image.FromStream(ms);
            _shownPicture = new Bitmap(original);
            _preview.Image = _shownPicture;
        }
        catch { }    // the question still works without the preview
    }

    // Enter sends. A question that failed is asked again with Enter when the
    // prompt is empty.
    void InputKeyDown(KeyEventArgs e)
    {
        // Only a plain Enter sends. Enter with Shift, Control or Alt is left to the text box.
        if (e.KeyCode != Keys.Enter || e.Shift || e.Control || e.Alt) return;
        e.SuppressKeyPress = true;
        e.Handled = true;
        // One question at a time: while waiting, Enter only repeats that an answer is pending.
        if (_busy) { Say("ai.looking", "Still waiting for " + _speaker + "'s answer.", true); return; }
        string text = _input.Text.Trim();
        if (text.Length == 0)
        {
            // With no turns yet, the retry counts as the opening question again and is announced
            // as looking at the picture. Passing retrying true makes that announcement interrupt
            // speech.
            if (_retry != null) { AskAsync(_retry, _turns.Count > 0, true); return; }
            Say("ai.failed", "Type a question about the picture first, then press Enter.", true);
            return;
        }
        // The person's line is shown before sending. If the request fails, the line stays and the
        // question goes to _retry.
        _input.Clear();
        Add("You", text);
        AskAsync(text, true);
    }

    async Task AskAsync(string question, bool fromPerson, bool retrying = false)
    {
        if (_busy || IsDisposed) return;
        try
        {
            // If the picture still can't be loaded, the question waits in _retry.
            if (_picture == null && !await LoadPictureAsync()) { _retry = question; return; }

            _busy = true;
            _retry = null;
            // For the opening question after a successful load, firstLook and _saidLooking are
            // both true, so nothing more is announced. A later question announces "is thinking".
            bool firstLook = _turns.Count == 0 && !fromPerson;
            if (!firstLook || !_saidLooking)
                Say("ai.looking", firstLook ? _speaker + " is looking at the picture" : _speaker + " is thinking", retrying || fromPerson);
            _saidLooking = false;
            ShowPending(_speaker + " is thinking…");
            // With no model chosen, the key is checked and the recommended model is kept for every
            // later question.
            if (string.IsNullOrWhiteSpace(_model))
            {
                IReadOnlyList<AiModel> models = await AiDescriber.CheckKeyAsync(_provider, _key, _closing.Token);
                _model = AiDescriber.Recommended(_provider, models);
            }
            // The new question is sent along with the history, but _turns grows only after a
            // reply, so a failed question never enters the history.
            var asking = new List<AiTurn>(_turns) { new(true, question) };
            var reply = await AiDescriber.AskAsync(_provider, _key, _model, _picture!, _fileName, asking, _closing.Token);
            if (IsDisposed) return;
            _turns.Add(new(true, question));
            _turns.Add(new(false, reply.Text));
            _answers++;
            // The background price is used only if that lookup finished successfully, otherwise
            // PriceNow. When CostOf returns null, _priceUnknown is set and later priced answers
            // still add to _spent.
            AiPrice? price = _price is { IsCompletedSuccessfully: true } p ? p.Result : null;
            decimal? cost = AiDescriber.CostOf(reply, price ?? AiDescriber.PriceNow(_provider, _model));
            if (cost.HasValue) _spent += cost.Value;
            else _priceUnknown = true;
            _cost.Text = AiDescriber.CostSentence(_spent, _priceUnknown, _answers);
            HidePending();
            // The cut-short note becomes part of the shown, spoken and copied text.
            string text = reply.CutShort ? reply.Text + "\n\n(The answer was cut short.)" : reply.Text;
            // The answer's first row is selected and scrolled to the top, so reading starts there.
            int row = Add(_speaker, text);
            SelectLine(row);
            Say("ai.reply", text, true);
        }
        catch (OperationCanceledException) { }
        catch (AiException ex)
        {
            if (IsDisposed) return;
            _retry = question;
            // A refused key or missing credit is shown as it is. Any other message gets "Press
            // Enter to try again." unless it already mentions Press Enter.
            Problem(ex.KeyRefused || ex.OutOfCredit ? ex.Message : ex.Message.TrimEnd() + (ex.Message.Contains("Press Enter") ? "" : " Press Enter to try again."));
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            _retry = question;
            Problem("Something went wrong: " + AiDescriber.Short(ex.Message) + " Press Enter to try again.");
        }
        finally { _busy = false; if (!IsDisposed) HidePending(); }
    }

    // One item per line of the text, so each can be read on its own.
    int Add(string who, string text)
    {
        // The waiting row is removed first so it doesn't stay above the new message.
        HidePending();
        _transcript.Add((who, text));
        // CRLF is normalised and the text split on newlines, trimmed and stripped of blank lines,
        // so "Hi\r\n\r\n  There " gives rows "Hi" and "There". If every line is blank, one row
        // with the trimmed text is still added.
        var lines = text.Replace("\r\n", "\n").Split('\n').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        if (lines.Count == 0) lines.Add(text.Trim());
        int first = _list.Items.Count;
        _list.BeginUpdate();
        try
        {
            for (int i = 0; i < lines.Count; i++)
                _list.Items.Add(new Line { Who = who, Text = lines[i], First = i == 0 });
        }
        finally { _list.EndUpdate(); }
        // Scrolls the new message's first row to the top, and its index is returned for selection.
        _list.TopIndex = Math.Max(0, first);
        return first;
    }

    void SelectLine(int index)
    {
        if (index < 0 || index >= _list.Items.Count) return;
        // Other rows are cleared first, since the list allows several to be selected.
        _list.ClearSelected();
        _list.SetSelected(index, true);
        _list.TopIndex = index;
    }

    void ShowPending(string text)
    {
        // There is at most one pending row, because any earlier one is removed first. The _state
        // label mirrors its text.
        HidePending();
        _state.Text = text;
        _list.Items.Add(new Line { Who = _speaker, Text = text, Pending = true });
        _list.TopIndex = _list.Items.Count - 1;
    }

    void HidePending()
    {
        // Walking backwards keeps removals from shifting rows not yet visited.
        for (int i = _list.Items.Count - 1; i >= 0; i--)
            if (_list.Items[i] is Line l && l.Pending) _list.Items.RemoveAt(i);
        _state.Text = "";
    }

    void Problem(string text)
    {
        // A problem becomes a "Problem" message in the conversation, is selected and is announced
        // with interruption.
        HidePending();
        int row = Add("Problem", text);
        SelectLine(row);
        Say("ai.failed", text, true);
    }

    void ListKeyDown(KeyEventArgs e)
    {
        // Control A selects every row, including a pending one, which Copy later leaves out.
        if (e.Control && e.KeyCode == Keys.A)
        {
            e.SuppressKeyPress = true;
            e.Handled = true;
            if (_list.Items.Count == 0) { Say("ai.copied", "There's nothing in the conversation yet.", true); return; }
            _list.BeginUpdate();
            try { for (int i = 0; i < _list.Items.Count; i++) _list.SetSelected(i, true); }
            finally { _list.EndUpdate(); }
            Say("ai.copied", "Selected the whole conversation. Press Control C to copy it.", true);
        }
        else if (e.Control && (e.KeyCode == Keys.C || e.KeyCode == Keys.Insert))
        {
            e.SuppressKeyPress = true;
            e.Handled = true;
            Copy();
        }
    }

    /// <summary>
    /// Built from whole messages rather than rows, with CRLF line endings for the clipboard and the
    /// cost sentence at the end.
    /// </summary>
    internal string Transcript()
    {
        var text = new System.Text.StringBuilder();
        text.Append("Conversation with ").Append(_speaker);
        if (_model.Length > 0) text.Append(" (").Append(_model).Append(')');
        text.Append(" about ").Append(_fileName).Append("\r\n\r\n");
        foreach (var (who, said) in _transcript)
        {
            text.Append(who).Append(": ").Append(said.Replace("\r\n", "\n").Replace("\n", "\r\n")).Append("\r\n\r\n");
        }
        text.Append(AiDescriber.CostSentence(_spent, _priceUnknown, _answers)).Append("\r\n");
        return text.ToString();
    }

    void Copy()
    {
        // Pending rows are never copied.
        var picked = _list.SelectedIndices.Cast<int>().Where(i => _list.Items[i] is Line l && !l.Pending).ToList();
        if (picked.Count == 0)
        {
            Say("ai.copied", _list.Items.Count == 0 ? "There's nothing in the conversation yet." : "Choose a line to copy first.", true);
            return;
        }
        // Selecting every non-pending row copies the full transcript with its heading and cost. A
        // single row copies its bare text. Several rows are joined with blank lines, so 3 of 5
        // rows gives "Copied 3 lines".
        bool whole = picked.Count == _list.Items.Cast<object>().Count(o => o is Line l && !l.Pending);
        string text = whole ? Transcript()
            : picked.Count == 1 ? ((Line)_list.Items[picked[0]]).Text
            : string.Join("\r\n\r\n", picked.Select(i => _list.Items[i].ToString()));
        try
        {
            // copy true keeps the text on the clipboard after the program exits, and a busy
            // clipboard is tried 10 times, 100 ms apart.
            Clipboard.SetDataObject(text, true, 10, 100);
            Say("ai.copied", whole ? "Copied the whole conversation" : picked.Count == 1 ? "Copied" : $"Copied {picked.Count} lines", true);
        }
        catch (Exception ex) { Problem("Couldn't copy: " + AiDescriber.Short(ex.Message)); }
    }

    void Say(string id, string text, bool interrupt)
    {
        // The message is recorded first, so Said holds it even if the toast or speech throws.
        Said.Add((id, text));
        try
        {
            // Toasts get at most 250 characters plus an ellipsis, while speech gets the whole
            // text. Speech happens only when it is enabled and this id's channel is exactly
            // Speech. Errors from either are swallowed.
            WindowsToasts.Raise(id, text.Length > 250 ? text[..250] + "…" : text, _settings);
            if (!_settings.SpeakEnabled) return;
            if (Notifications.ChannelsFor(id, _settings) != NotificationChannel.Speech) return;
            Speech.Speak(text, interrupt);
        }
        catch { }
    }
}
