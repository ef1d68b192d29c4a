using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ExplorerNative;

/// <summary>
/// A keyboard-first box for setting up an AI provider: choosing who to use, where
/// to get a key, pasting it, and — when a key is given — checking it and choosing a
/// model.
///
/// It is two things. Inside the first-run wizard it is the AI page, so there are
/// Back and Next buttons and the person goes on to choose a model.
/// Standing alone it is a small dialog with OK and Cancel that closes once the
/// key has been accepted.
/// </summary>
sealed class AiSetupForm : Form
{
    // Injectable so a test can make the check deterministic.
    internal static Func<AiProvider, string, CancellationToken, Task<IReadOnlyList<AiModel>>> Check = AiDescriber.CheckKeyAsync;

    readonly bool _wizard, _speak;
    AiProvider _provider;

    readonly Panel _choosePage;
    readonly Panel _keyPage;
    readonly Panel _modelPage;

    readonly List<RadioButton> _choices = [];
    readonly Label _keySteps;
    readonly Button _website;
    readonly TextBox _key;
    readonly SpokenCheckBox _show;
    readonly Label _status;
    readonly ComboBox _models;
    readonly SpokenCheckBox _useIt;
    readonly Button _back, _next, _cancel;

    CancellationTokenSource? _checking;
    IReadOnlyList<AiModel> _found = [];

    /// <summary>The provider the person chose.</summary>
    public AiProvider Provider => _provider;

    /// <summary>The key they confirmed. Empty when nothing was confirmed.</summary>
    public string Key { get; private set; } = "";

    /// <summary>The models the provider offered when the key was checked.</summary>
    public IReadOnlyList<AiModel> Models => _found;

    /// <summary>The model they chose, or the recommended one.</summary>
    public string Model { get; private set; } = "";

    /// <summary>Whether to use the provider when Enter is pressed on a picture.</summary>
    public bool MakeActive => !_wizard || _useIt.Checked;

    readonly Func<AiProvider, string?> _keyFor;
    /// <summary>
    /// Which provider's key the box was last filled for. It starts null, so the first visit to the
    /// key page counts as a switch.
    /// </summary>
    AiProvider? _keyShownFor;

    enum Step { Choose, Key, Model }
    Step _step = Step.Choose;

    /// <param name="wizard">Inside the first-run wizard rather than on its own.</param>
    /// <param name="existingKey">
    /// A key the person already has. In the wizard it fills the box when it comes up;
    /// standing alone it is shown straight away, so they only have to confirm it.
    /// </param>
    /// <param name="settings">
    /// Used to look up what each provider was already given, so that moving
    /// between providers fills that provider's own box from that provider's own key.
    /// </param>
    public AiSetupForm(bool wizard, string? existingKey = null, Settings? settings = null)
    {
        _wizard = wizard;
        // Checked once, when the form is built. A screen reader started later is not heard.
        _speak = Native.ScreenReaderRunning();
        // Looks up nothing when a key was passed in or there are no settings, so switching
        // providers then empties the box instead of filling it.
        _keyFor = p => existingKey is null && settings is not null ? AiChat.KeyOf(settings, p) : null;

        Text = AiDescriber.Name(AiProvider.Claude) + (wizard ? " setup" : " key");
        StartPosition = wizard ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
        MinimizeBox = false;
        ShowInTaskbar = wizard;
        AutoScaleMode = AutoScaleMode.Dpi;
        Scale(AppFonts.Scale);
        AccessibleName = Text;

        const int margin = 12;

        // ----- The maker -----------------------------------------------------

        _choosePage = new Panel { Left = 0, Top = 0, Width = 540, Height = 300, AccessibleName = "Who to use" };

        var heading = new Label
        {
            Text = "Ask about your pictures, in your own words. Explorer Native comes to the answers.\n\n"
                 + "Your pictures are not uploaded for the service to look at. A service usually charges for what the "
                 + "model reads — but there is a free trial, and some makers have a model with no charge at all.\n\n"
                 + "Who do you want to use?",
            Left = margin, Top = 10, Width = 510, AccessibleName = "Who to use", AutoSize = false,
        };
        // Fixed width with a measured height lets the text wrap and still fit, and the choices
        // below start where it ends.
        heading.Height = heading.GetPreferredSize(new Size(510, 0)).Height;

        int top = heading.Bottom + 10;
        foreach (AiProvider p in AiDescriber.Providers)
        {
            var r = new RadioButton
            {
                Text = AiDescriber.Company(p) + " — " + AiDescriber.Name(p) + ", " + AiDescriber.Pricing(p),
                Tag = p, Left = margin, Top = top, Width = 510, AccessibleName = AiDescriber.Company(p),
            };
            r.Height = r.GetPreferredSize(new Size(510, 0)).Height;
            _choices.Add(r);
            top = r.Bottom + 4;
        }
        // First throws unless the preferred provider is one of the providers listed, so that must
        // always hold.
        _choices.First(r => r.Tag is AiProvider p && p == AiDescriber.Preferred()).Checked = true;

        _choosePage.Controls.Add(heading);
        foreach (RadioButton r in _choices) _choosePage.Controls.Add(r);

        // ----- The key -------------------------------------------------------

        _keyPage = new Panel { Left = 0, Top = 0, Width = 540, Height = 300, AccessibleName = "Add a key", Visible = false };

        _keySteps = new Label { Text = "", Left = margin, Top = 10, Width = 510, AccessibleName = "Add a key", AutoSize = false };

        _website = new Button { Text = "Open the website", Left = margin, Top = 96, Width = 190,
            AccessibleName = "Open the website" };
        _website.Click += (_, _) => OpenWebsite();

        _keyPage.Controls.Add(new Label { Text = "&Key:", Left = margin, Top = 142, Width = 500, AutoSize = false, Height = 18,
            AccessibleName = "Key" });

        _key = new TextBox { Left = margin, Top = 162, Width = 400, AccessibleName = "Key",
            UseSystemPasswordChar = true, Text = existingKey ?? "" };

        _show = new SpokenCheckBox { Text = "S&how the key as you type", Left = 430, Top = 160, Width = 100,
            Height = 26, AccessibleName = "Show the key as you type" };
        _show.CheckedChanged += (_, _) => _key.UseSystemPasswordChar = !_show.Checked;

        _status = new Label { Text = "", Left = margin, Top = 196, Width = 510, AccessibleName = "Key status",
            AutoSize = false, Height = 44 };

        _keyPage.Controls.Add(_keySteps);
        _keyPage.Controls.Add(_website);
        foreach (Control c in new Control[] { _key, _show, _status }) _keyPage.Controls.Add(c);

        // ----- The choice of model ------------------------------------------------

        _modelPage = new Panel { Left = 0, Top = 0, Width = 540, Height = 300, AccessibleName = "Text model", Visible = false };

        _modelPage.Controls.Add(new Label { Text = "The key is good. Choose a text model and who makes it.",
            Left = margin, Top = 10, Width = 510, AccessibleName = "Text model", AutoSize = false, Height = 40 });

        _modelPage.Controls.Add(new Label { Text = "&Model:", Left = margin, Top = 56, Width = 510, AutoSize = false,
            Height = 18, AccessibleName = "Model" });
        _models = new ComboBox
        {
            Left = margin, Top = 76, Width = 510, AccessibleName = "Model",
            DropDownStyle = ComboBoxStyle.DropDownList,
        };
        _modelPage.Controls.Add(_models);

        _useIt = new SpokenCheckBox
        {
            Text = "&Use it when I press Enter on a picture", Checked = true,
            Left = margin, Top = 120, Width = 510, Height = 26,
            AccessibleName = "Use it when I press Enter on a picture",
        };
        _modelPage.Controls.Add(_useIt);

        // ----- The buttons ---------------------------------------------------

        const int buttonW = 80, buttonH = 26, gap = 8;

        _back = new Button { Text = "< &Back", Left = 0, Top = 0, Width = buttonW, Height = buttonH, Visible = false,
            AccessibleName = "Back" };
        _back.Click += (_, _) => GoBack();

        _next = new Button { Text = "&Next >", Left = 0, Top = 0, Width = wizard ? 110 : buttonW, Height = buttonH,
            AccessibleName = wizard ? "Next" : "OK" };
        // The handler is async void, so a failure is caught here rather than left to the message
        // loop. The buttons are turned back on because a check may have left them off.
        _next.Click += async (_, _) =>
        {
            try
            {
                await GoOnAsync();
            }
            catch (Exception e)
            {
                ShowStatus("Something went wrong: " + AiDescriber.Short(e.Message));
                EnableButtons(true);
            }
        };

        _cancel = new Button { Text = "Cancel", Left = 0, Top = 0, Width = buttonW, Height = buttonH,
            AccessibleName = "Cancel", DialogResult = DialogResult.Cancel };
        // Cancel also closes the window through its DialogResult. Cancelling first means a check
        // still running drops its answer.
        _cancel.Click += (_, _) => _checking?.Cancel();

        // Measured before the buttons are placed: max(300, 26 + 16) + 8 = 308.
        ClientSize = new Size(540, Math.Max(_modelPage.Bottom, _cancel.Bottom + 16) + 8);

        // With a client width of 540: 540 − 12 − 160 − Next's width − 16 = 242 for Back in the
        // wizard (272 standing alone), then Next at 330 (360) and Cancel at 448, all 266 from the top.
        _back.Left = ClientSize.Width - margin - buttonW * 2 - _next.Width - gap * 2; _back.Top = ClientSize.Height - 16 - buttonH;
        _next.Left = _back.Right + gap;                                  _next.Top = _back.Top;
        _cancel.Left = ClientSize.Width - margin - buttonW;              _cancel.Top = _back.Top;

        Controls.Add(_choosePage);
        Controls.Add(_keyPage);
        Controls.Add(_modelPage);
        Controls.Add(_back);
        Controls.Add(_next);
        Controls.Add(_cancel);
        // The pages reach down behind the buttons, so the buttons go in front of them.
        foreach (Control b in new Control[] { _back, _next, _cancel }) b.BringToFront();
        AcceptButton = _next;
        CancelButton = _cancel;
        FormBorderStyle = wizard ? FormBorderStyle.None : FormBorderStyle.FixedDialog;
        if (!wizard) MaximizeBox = false;

        // Covers Escape and the close box as well as the Cancel button.
        FormClosing += (_, _) => _checking?.Cancel();

        Shown += (_, _) =>
        {
            // Pages are chosen on Shown because Focus only takes effect once the window is
            // visible. Standing alone, the choose step is never reached, so _provider keeps its
            // default value.
            if (_wizard) ShowChoose();
            else ShowKey(existingKey ?? settings?.AiKeyFor(_provider));
        };
    }

    // ----- The pages ---------------------------------------------------------

    void ShowChoose()
    {
        _step = Step.Choose;
        _choosePage.Visible = true;
        _keyPage.Visible = false;
        _modelPage.Visible = false;
        _back.Visible = false;
        _next.Text = "&Next >";

        // Falls back to the first choice if nothing is checked, so Next always has a provider.
        RadioButton selected = _choices.FirstOrDefault(c => c.Checked) ?? _choices[0];
        selected.Checked = true;
        selected.Focus();
    }

    /// <summary>
    /// Show the page for entering a key.
    ///
    /// <paramref name="existing"/> is a key to put in the box, if there is one;
    /// when it is null the box keeps what it already holds. The instructions,
    /// the website button and the wording follow the chosen provider.
    /// </summary>
    void ShowKey(string? existing)
    {
        _step = Step.Key;
        _choosePage.Visible = false;
        _keyPage.Visible = true;
        _modelPage.Visible = false;
        _back.Visible = _wizard;
        _next.Text = _wizard ? "&Next >" : "&OK";

        _keySteps.Text = AiDescriber.KeySteps(_provider);
        _website.Text = "Open the " + AiDescriber.Company(_provider) + " &website";
        _website.AccessibleName = "Open the " + AiDescriber.Company(_provider) + " website";

        // Null keeps what is typed, so going back from the model page still shows the key that was
        // checked.
        if (existing is not null) _key.Text = existing;

        _status.Text = "When you press " + (_wizard ? "Next" : "OK") + ", Explorer Native checks the key with "
                     + AiDescriber.Company(_provider) + ".";
        // Selected so a paste replaces the old key rather than adding to it.
        _key.Focus(); _key.SelectAll();
    }

    /// <summary>The page for choosing the model once the key has been checked.</summary>
    void ShowModel()
    {
        _step = Step.Model;
        _choosePage.Visible = false;
        _keyPage.Visible = false;
        _modelPage.Visible = true;
        _back.Visible = true;
        _next.Text = "&Finish";
        _useIt.Text = "&Use " + AiDescriber.Name(_provider) + " when I press Enter on a picture";
        _useIt.AccessibleName = _useIt.Text.Replace("&", "");

        // Model holds the recommended model once the check succeeds.
        FillModels(Model);
        _models.Focus();

        // The price takes a moment, so the list is filled again once it
        // arrives rather than holding the list up. The provider is captured here,
        // on the window's own thread, because the choice may have been
        // changed by the time the answer comes back.
        AiProvider which = _provider;
        _ = Task.Run(async () =>
        {
            try
            {
                await AiDescriber.PriceAsync(which, Model, CancellationToken.None);
                // The await resumes off the window's thread, so the list is refilled through
                // BeginInvoke. The step and provider are checked again, because a late answer must
                // not refill a page that was left.
                if (!IsDisposed) BeginInvoke(() =>
                {
                    if (!IsDisposed && _step == Step.Model && which == _provider) FillModels(CurrentModel());
                });
            }
            catch { }
        });
    }

    /// <summary>
    /// Indexes line up with _found because FillModels adds one item per model in the same order.
    /// With no selection, it keeps Model.
    /// </summary>
    string CurrentModel() =>
        _models.SelectedIndex >= 0 && _models.SelectedIndex < _found.Count ? _found[_models.SelectedIndex].Id : Model;

    void FillModels(string selected)
    {
        _models.BeginUpdate();
        try
        {
            _models.Items.Clear();
            foreach (AiModel m in _found)
                _models.Items.Add(AiDescriber.ModelLabel(_provider, m)
                                  + (m.Id == AiDescriber.Recommended(_provider, _found) ? " (recommended)" : ""));
            // If the selected model is missing, FindIndex gives −1, and Math.Max turns that into
            // the first item.
            int index = _found.ToList().FindIndex(m => m.Id == selected);
            _models.SelectedIndex = _models.Items.Count == 0 ? -1 : Math.Max(0, index);
        }
        finally { _models.EndUpdate(); }
    }

    void GoBack()
    {
        // Standing alone, the key page is the only page, so Back does nothing there.
        if (_step == Step.Model) ShowKey(null);
        else if (_step == Step.Key && _wizard) ShowChoose();
    }

    async Task GoOnAsync()
    {
        switch (_step)
        {
            case Step.Choose:
                if (_choices.FirstOrDefault(c => c.Checked)?.Tag is not AiProvider p)
                {
                    Say("Choose one first.");
                    return;
                }

                // When switching between providers, fill the box from this
                // one's own key rather than leaving the other provider's there.
                bool switched = _keyShownFor != p, first = _keyShownFor is null;
                _provider = p; _keyShownFor = p;
                // Coming back to the same provider passes null, so the box keeps what was typed; so
                // does a first visit with nothing to look up, so a key passed in stays.
                ShowKey(switched ? (_keyFor(p) ?? (first ? null : ""))?.Trim() : null);
                break;

            case Step.Key: await CheckKeyAsync(); break;

            case Step.Model:
                Model = CurrentModel();
                DialogResult = DialogResult.OK;
                Close();
                break;
        }
    }

    /// <summary>
    /// Check the key before going on, so a mistake is caught here rather than
    /// telling them it cannot work several screens later.
    ///
    /// When it is fine, the wizard moves to the choice of model; standing alone,
    /// the dialog closes with the recommended model.
    /// </summary>
    async Task CheckKeyAsync()
    {
        // Trimmed so spaces picked up while pasting do not fail the check. The trimmed key is also
        // the one stored in Key.
        string key = _key.Text.Trim();

        string? wrong = AiDescriber.WrongKind(_provider, key);
        // A key of the wrong kind is refused before anything is sent.
        if (wrong is not null) { ShowStatus(wrong); _key.Focus(); return; }

        // A newer check replaces an older one. Keeping this call's own source in cts means its
        // result is judged by its own token, not by whichever source _checking holds later.
        _checking?.Cancel();
        var cts = _checking = new CancellationTokenSource();
        // Off during the check so Next cannot start a second one and the key cannot change under
        // it.
        EnableButtons(false);
        ShowStatus("Checking your key with " + AiDescriber.Company(_provider) + "…");

        try
        {
            IReadOnlyList<AiModel> found = await Check(_provider, key, cts.Token);
            // Cancel, closing, or a newer check all drop this answer, so Key and Model stay as
            // they were.
            if (IsDisposed || cts.IsCancellationRequested) return;

            // Key and Model are set only after a successful check; otherwise Key stays empty.
            _found = found;
            Key = key;
            Model = AiDescriber.Recommended(_provider, found);

            if (_wizard)
            {
                Say("Your key works.");
                EnableButtons(true);
                ShowModel();
            }
            else
            {
                Say(AiDescriber.Company(_provider) + " accepted the key.");
                DialogResult = DialogResult.OK;
                Close();
            }
        }
        catch (OperationCanceledException) { }
        catch (AiException e)
        {
            // Messages from AiException are shown as they are, and the key is selected so it can
            // be corrected straight away.
            if (!IsDisposed) { ShowStatus(e.Message); _key.Focus(); _key.SelectAll(); }
        }
        catch (Exception e)
        {
            if (!IsDisposed) ShowStatus("The key couldn't be checked: " + AiDescriber.Short(e.Message));
        }
        finally
        {
            // Runs after every outcome, including a cancelled check, so the buttons never stay
            // off.
            if (!IsDisposed) EnableButtons(true);
        }
    }

    void EnableButtons(bool on)
    {
        _next.Enabled = on;
        _back.Enabled = on;
        // ReadOnly rather than disabled keeps the key visible in the box during the check.
        _key.ReadOnly = !on;
    }

    void ShowStatus(string text)
    {
        _status.Text = text;
        Say(text);
    }

    void OpenWebsite()
    {
        string url = AiDescriber.KeyPage(_provider);
        try
        {
            // UseShellExecute must be true to open an address in the default browser. The returned
            // Process may be null and is only disposed.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
            Say("Opening " + AiDescriber.Company(_provider) + "'s website in your browser.");
        }
        catch (Exception e)
        {
            // The address is given so it can be typed by hand when the browser cannot be started.
            ShowStatus("The website couldn't be opened: " + AiDescriber.Short(e.Message)
                       + " The address is " + url);
        }
    }

    void Say(string text)
    {
        if (_speak) Speech.Speak(text, true);
    }
}
