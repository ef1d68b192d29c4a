namespace ExplorerNative;

/// <summary>Preferences, AI image describer: which provider describes pictures, and setting one up.</summary>
internal sealed partial class SettingsForm
{
    partial void AddAiControls(FlowLayoutPanel page)
    {
        var state = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(Math.Max(300, page.ClientSize.Width - 30), 0),
            Margin = new Padding(3, 10, 3, 6),
            AccessibleName = "AI set up",
        };
        var setUp = new Button
        {
            Text = "&Set up a provider…",
            AutoSize = true,
            AccessibleName = "Set up a provider",
        };
        void ShowState()
        {
            state.Text = AiState(Result);
            // Read out with the button when the setup closes and the focus comes back to it.
            setUp.AccessibleDescription = state.Text;
        }
        setUp.Click += (_, _) =>
        {
            // Goes through every step: who to use, the key, checking it, the model and whether
            // Enter on a picture uses it. Each provider's box starts from its own saved key.
            using var setup = new AiSetupForm(wizard: true, null, Result);
            if (setup.ShowDialog(this) != DialogResult.OK || setup.Key.Length == 0) return;
            KeepAiChoice(Result, setup.Provider, setup.Key, setup.Model, setup.MakeActive);
            // The page's own fields show what was just kept (a field is its row's second control).
            foreach (var field in page.Controls.Cast<Control>().Select(c => c is FlowLayoutPanel row ? row.Controls[1] : c))
            {
                var value = typeof(Settings).GetProperty(field.Name)?.GetValue(Result);
                if (field is CheckBox box && value is bool on) box.Checked = on;
                else if (field is TextBox text && value is string words) text.Text = words;
            }
            ShowState();
        };
        ShowState();
        page.Controls.Add(state);
        page.Controls.Add(setUp);
    }

    /// <summary>
    /// Writes what the setup chose into the settings: the provider's key and model, and, when it
    /// is to be used on Enter, the provider in use with Enter describing pictures. A provider set up
    /// while none is in use becomes the one in use, so that "AI description…" works, without Enter.
    /// </summary>
    internal static void KeepAiChoice(Settings settings, AiProvider provider, string key, string model, bool makeActive)
    {
        switch (provider)
        {
            case AiProvider.Claude: settings.AiClaudeKey = key; settings.AiClaudeModel = model; break;
            case AiProvider.Gemini: settings.AiGeminiKey = key; settings.AiGeminiModel = model; break;
            case AiProvider.OpenAI: settings.AiOpenAIKey = key; settings.AiOpenAIModel = model; break;
            default: settings.AiOpenRouterKey = key; settings.AiOpenRouterModel = model; break;
        }
        if (makeActive)
        {
            settings.AiActiveProvider = provider.ToString();
            settings.AiDescribeOnEnter = true;
        }
        else if (settings.AiActive() is null) settings.AiActiveProvider = provider.ToString();
    }

    /// <summary>What is set up, in a sentence or two.</summary>
    private static string AiState(Settings settings)
    {
        if (settings.AiActive() is not { } provider) return "No AI is set up to describe pictures yet.";
        string model = settings.AiModelFor(provider).Trim();
        return AiDescriber.Company(provider) + "'s " + AiDescriber.Name(provider) + (model.Length > 0 ? " (" + model + ")" : "")
               + " describes pictures" + (settings.AiDescribeOnEnter ? ", also when you press Enter on one." : ". Enter on a picture opens it as usual.");
    }
}
