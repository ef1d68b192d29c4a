using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using static ExplorerNative.Tests.StartTests;

namespace ExplorerNative.Tests;

/// <summary>AI picture descriptions against the stand-in in stubs/ai, which the tests start.</summary>
[TestClass]
public sealed class AiTests
{
    // The stand-in writes its address here and stops once the file is gone.
    private static string? _addressFile;

    [ClassInitialize]
    public static void StartStandIn(TestContext _)
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "ai", "ai_standin.py")))
            root = Path.GetDirectoryName(root.TrimEnd('\\', '/')) ?? throw new InvalidOperationException("stubs/ai is not above the tests");
        _addressFile = Path.Combine(AppContext.BaseDirectory, "ai-standin-" + Guid.NewGuid().ToString("N") + ".address");
        // Under Wine a Linux program is started by its path on Z:, which is the Linux root, and is
        // given Linux paths. Wine gives no handle to such a process, so Start returns null.
        static string Linux(string path) => path.StartsWith(@"Z:\", StringComparison.OrdinalIgnoreCase) ? path[2..].Replace('\\', '/') : path;
        string python = new[] { @"Z:\usr\bin\python3", @"Z:\usr\local\bin\python3" }.First(File.Exists);
        Process.Start(new ProcessStartInfo(python)
        {
            ArgumentList = { Linux(Path.Combine(root, "stubs", "ai", "ai_standin.py")), "--port", "0", "--quiet", "--address-file", Linux(_addressFile) },
            UseShellExecute = false,
        })?.Dispose();
        Assert.IsTrue(WaitFor(() => File.Exists(_addressFile), 20), "the AI stand-in didn't start");
        AiHttp.Server = File.ReadAllText(_addressFile).Trim();
    }

    [ClassCleanup]
    public static void StopStandIn()
    {
        AiHttp.Server = "";
        if (_addressFile is not null) File.Delete(_addressFile);
    }

    private const string ClaudeKey = "sk-ant-standin-good";

    /// <summary>A 60 by 30 picture, blue for its first 16 columns and red for the rest.</summary>
    private static byte[] RedAndBlue(ImageFormat format)
    {
        using var bitmap = new Bitmap(60, 30, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.Red);
            g.FillRectangle(Brushes.Blue, 0, 0, 16, 30);
        }
        using var stream = new MemoryStream();
        bitmap.Save(stream, format);
        return stream.ToArray();
    }

    private static AiPicture Picture() => AiDescriber.PreparePicture(RedAndBlue(ImageFormat.Png), null);

    private static string FolderWith(string name, byte[] bytes)
    {
        string folder = Directory.CreateTempSubdirectory("ai").FullName;
        File.WriteAllBytes(Path.Combine(folder, name), bytes);
        return folder;
    }

    private static AiDescriberForm? Describer() => Application.OpenForms.OfType<AiDescriberForm>().FirstOrDefault();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

    /// <summary>
    /// Makes the awaits in the windows come back to this thread, as they do in the program. Under
    /// the test host the thread can hold a plain context, under which they would come back on the
    /// thread pool; so each action that starts one is taken under the window's own.
    /// </summary>
    private static void OnThisThread() => SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

    private static void PressEnter(Control control)
    {
        OnThisThread();
        SendMessage(control.Handle, 0x0100, 0x0D, 0);   // WM_KEYDOWN, VK_RETURN
    }

    private static void Click(Button button)
    {
        OnThisThread();
        button.PerformClick();
    }

    // ---------------------------------------------------------------- the jobs

    [STATestMethod]
    public void AiDescriptionDescribesThePictureAnswersFollowUpsAndCountsTheCost()
    {
        string folder = FolderWith("flag.png", RedAndBlue(ImageFormat.Png));
        string path = Path.Combine(folder, "flag.png");
        // Setting up a provider looks its price up; these settings are set directly, so it is done here.
        Assert.IsNotNull(AiDescriber.PriceAsync(AiProvider.Claude, "claude-haiku-4-5-20251001", CancellationToken.None).GetAwaiter().GetResult());
        using var form = Open(folder, s =>
        {
            s.AiActiveProvider = "Claude";
            s.AiClaudeKey = ClaudeKey;
            s.AiClaudeModel = "claude-haiku-4-5-20251001";
        });
        ShownList(form);
        OnThisThread();
        form.RunCommandFromOutside(Commands.Find("ai-description")!, [path]);
        Assert.IsTrue(WaitFor(() => Describer() is { Busy: false, Turns.Count: 2 }), "the first description never came");
        using AiDescriberForm describer = Describer()!;
        Assert.AreEqual("A landscape picture, 60 by 30 pixels, mostly red, with blue.", describer.Turns[1].Text);
        Assert.AreEqual(AiDescriber.FirstQuestion(true), describer.Turns[0].Text);
        // Haiku 4.5 is $1 a million tokens in and $5 out: a few hundred tokens is under a cent.
        Assert.AreEqual("Spent so far: less than 1 cent, for 1 answer.", describer.CostBox.Text);

        describer.Input.Text = "What colours are in it?";
        PressEnter(describer.Input);
        Assert.IsTrue(WaitFor(() => describer is { Busy: false, Turns.Count: 4 }), "the follow-up was never answered");
        Assert.AreEqual("Its colours, by share of the picture: red 73%, blue 26%.", describer.Turns[3].Text);
        CollectionAssert.Contains(describer.Lines.ToList(), "You: What colours are in it?");

        string copied = describer.Transcript();
        StringAssert.Contains(copied, "Conversation with Claude (claude-haiku-4-5-20251001) about flag.png");
        StringAssert.Contains(copied, "You: What colours are in it?\r\n\r\nClaude: Its colours");
        StringAssert.EndsWith(copied, "Spent so far: less than 1 cent, for 2 answers.\r\n");
    }

    [STATestMethod]
    public void EnterOnAPictureDescribesItWhenThatIsOnAndARetryAsksAgain()
    {
        string folder = FolderWith("flag.jpg", RedAndBlue(ImageFormat.Jpeg));
        using var form = Open(folder, s =>
        {
            s.AiActiveProvider = "Gemini";
            s.AiGeminiKey = "AIzaStandinGood";
            s.AiGeminiModel = "gemini-2.5-flash";
            s.AiDescribeOnEnter = true;
        });
        ShownList(form);
        string saved = AiHttp.Server;
        // Nothing answers at first, so the first question fails and waits for Enter.
        var closed = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        AiHttp.Server = "http://127.0.0.1:" + port;
        try
        {
            OnThisThread();
        form.RunCommandFromOutside(Commands.Find("open")!, [Path.Combine(folder, "flag.jpg")]);
            Assert.IsTrue(WaitFor(() => Describer() is { Busy: false } d && d.Lines.Any(l => l.StartsWith("Problem: "))), "no problem was said");
        }
        finally { AiHttp.Server = saved; }
        using AiDescriberForm describer = Describer()!;
        StringAssert.StartsWith(describer.Lines.Last(), "Problem: Google couldn't be reached");
        StringAssert.EndsWith(describer.Lines.Last(), "Press Enter to try again.");

        PressEnter(describer.Input);
        Assert.IsTrue(WaitFor(() => describer is { Busy: false, Turns.Count: 2 }), "the retry was never answered");
        StringAssert.StartsWith(describer.Turns[1].Text, "A landscape picture, 60 by 30 pixels, mostly red");
    }

    [STATestMethod]
    public void SettingUpAProviderRefusesTheWrongKindChecksTheKeyAndKeepsTheChoice()
    {
        var settings = new Settings { AiActiveProvider = "Claude", AiClaudeKey = ClaudeKey };
        using var prefs = new SettingsForm(settings, "AI image describer");
        prefs.Show();
        Exception? failed = null;
        // Preferences' "Set up a provider…" opens the setup and waits in it, while this goes through its steps.
        Dialogs.When<AiSetupForm>(setup => { try { GoThrough(setup); } catch (Exception e) { failed = e; setup.Close(); } });
        var setUp = Controls(prefs).OfType<Button>().Single(b => b.AccessibleName == "Set up a provider");
        Assert.IsTrue(WaitFor(() => setUp.CanSelect), "Preferences did not open on its AI page");
        Click(setUp);
        if (failed is not null) throw failed;

        // The page shows the choice just kept, and OK keeps it.
        string Shown(string name) => Controls(prefs).Single(c => c.Name == name).Text;
        Assert.AreEqual("OpenRouter", Shown(nameof(Settings.AiActiveProvider)));
        Assert.AreEqual("sk-or-standin-good", Shown(nameof(Settings.AiOpenRouterKey)));
        Assert.AreEqual("openai/gpt-4o-mini", Shown(nameof(Settings.AiOpenRouterModel)));
        Assert.IsTrue(Controls(prefs).OfType<CheckBox>().Single(b => b.Name == nameof(Settings.AiDescribeOnEnter)).Checked);
        Click(Controls(prefs).OfType<Button>().Single(b => b.Text == "OK"));
        Assert.AreEqual(DialogResult.OK, prefs.DialogResult);
        settings = prefs.Result;
        Assert.AreEqual(AiProvider.OpenRouter, settings.AiActive());
        Assert.AreEqual("sk-or-standin-good", settings.AiOpenRouterKey);
        Assert.AreEqual("openai/gpt-4o-mini", settings.AiOpenRouterModel);
        Assert.IsTrue(settings.AiDescribeOnEnter);
        Assert.AreEqual(ClaudeKey, settings.AiClaudeKey);
    }

    private static void GoThrough(AiSetupForm setup)
    {
        var all = Controls(setup).ToList();
        Button next = all.OfType<Button>().Single(b => b.AccessibleName == "Next");
        Assert.IsFalse(next.Bounds.IntersectsWith(all.OfType<Button>().Single(b => b.AccessibleName == "Cancel").Bounds), "Next covers Cancel");
        all.OfType<RadioButton>().Single(r => r.AccessibleName == "OpenRouter").Checked = true;
        Click(next);
        TextBox key = all.OfType<TextBox>().Single();
        Label status = all.OfType<Label>().Single(l => l.AccessibleName == "Key status");
        Assert.AreEqual("", key.Text, "OpenRouter has no key yet");

        key.Text = "sk-ant-standin-good";
        Click(next);
        Assert.AreEqual("That's an Anthropic key, not an OpenRouter one. OpenRouter keys start with sk-or-.", status.Text);

        key.Text = "sk-or-unknown";
        Click(next);
        Assert.IsTrue(WaitFor(() => status.Text.StartsWith("OpenRouter didn't accept the key.")), status.Text);

        key.Text = " sk-or-standin-good ";
        Click(next);
        ComboBox models = all.OfType<ComboBox>().Single();
        Assert.IsTrue(WaitFor(() => models.Visible && models.Items.Count > 0
                                    && models.Items.Cast<string>().Any(m => m.Contains("per million"))), "no priced models");
        var labels = models.Items.Cast<string>().ToList();
        Assert.AreEqual("Google: Gemini 2.5 Flash, $0.30 per million tokens read, $2.50 written (recommended)", models.Text);
        CollectionAssert.Contains(labels, "Google: Gemma 3 27B (free), free");
        Assert.IsFalse(labels.Any(l => l.StartsWith("Meta:")), "a model that can't see pictures was offered");
        models.SelectedIndex = labels.FindIndex(l => l.StartsWith("OpenAI: GPT-4o-mini"));
        Click(next);
        Assert.AreEqual(DialogResult.OK, setup.DialogResult);
    }

    [TestMethod]
    public void ASetupNotUsedOnEnterBecomesTheProviderOnlyWhenNoneIsInUse()
    {
        var none = new Settings();
        SettingsForm.KeepAiChoice(none, AiProvider.Gemini, "AIzaStandinGood", "gemini-2.5-flash", makeActive: false);
        Assert.AreEqual(AiProvider.Gemini, none.AiActive());
        Assert.IsFalse(none.AiDescribeOnEnter);

        var claude = new Settings { AiActiveProvider = "Claude", AiClaudeKey = ClaudeKey };
        SettingsForm.KeepAiChoice(claude, AiProvider.OpenAI, "sk-standin-good", "gpt-4o", makeActive: false);
        Assert.AreEqual(AiProvider.Claude, claude.AiActive());
        Assert.AreEqual("sk-standin-good", AiChat.KeyOf(claude, AiProvider.OpenAI));
        Assert.IsNull(AiChat.KeyOf(claude, AiProvider.Gemini));
    }

    // ---------------------------------------------------------------- the providers

    [TestMethod]
    public async Task EveryProviderAnswersAFollowUpAboutThePictureInItsOwnForm()
    {
        AiPicture picture = Picture();
        var turns = new List<AiTurn> { new(true, "Describe this picture."), new(false, "A red and blue picture."), new(true, "How big is it?") };
        foreach (var (provider, key, model) in new[]
                 {
                     (AiProvider.Claude, ClaudeKey, "claude-sonnet-4-5-20250929"),
                     (AiProvider.Gemini, "AIzaStandinGood", "gemini-2.5-pro"),
                     (AiProvider.OpenAI, "sk-standin-good", "gpt-4o"),
                     (AiProvider.OpenRouter, "sk-or-standin-good", "anthropic/claude-sonnet-4.5"),
                 })
        {
            AiReply reply = await AiDescriber.AskAsync(provider, key, model, picture, "flag.png", turns, CancellationToken.None);
            Assert.AreEqual("It is 60 pixels wide and 30 pixels high, so it is landscape.", reply.Text, provider.ToString());
            Assert.IsTrue(reply.InputTokens > 0 && reply.OutputTokens > 0, provider.ToString());
            Assert.IsFalse(reply.CutShort);
            // A follow-up reads the picture from the cache where the provider keeps one.
            Assert.AreEqual(provider != AiProvider.Gemini, reply.CacheReadTokens > 0, provider.ToString());
            Assert.AreEqual(provider == AiProvider.OpenRouter, reply.Cost is > 0, provider.ToString());
        }
    }

    [TestMethod]
    public async Task KeysAreCheckedAndOnlyModelsThatSeePicturesOffered()
    {
        var claude = await AiDescriber.CheckKeyAsync(AiProvider.Claude, ClaudeKey, CancellationToken.None);
        Assert.AreEqual("claude-sonnet-4-5-20250929", AiDescriber.Recommended(AiProvider.Claude, claude));
        var gemini = await AiDescriber.CheckKeyAsync(AiProvider.Gemini, "AIzaStandinGood", CancellationToken.None);
        CollectionAssert.AreEqual(new[] { "gemini-2.5-flash", "gemini-2.5-pro", "gemini-2.5-flash-lite" }, gemini.Select(m => m.Id).ToList());
        var openAI = await AiDescriber.CheckKeyAsync(AiProvider.OpenAI, "sk-standin-good", CancellationToken.None);
        CollectionAssert.AreEqual(new[] { "gpt-4.1-mini", "gpt-4o", "gpt-4o-mini" }, openAI.Select(m => m.Id).ToList());
        Assert.AreEqual("gpt-4.1-mini", AiDescriber.Recommended(AiProvider.OpenAI, openAI));
        // A key out of credit can still list its models; the refusal comes with the first question.
        Assert.AreEqual(4, (await AiDescriber.CheckKeyAsync(AiProvider.Claude, "sk-ant-standin-broke", CancellationToken.None)).Count);

        foreach (var (provider, key) in new[] { (AiProvider.Claude, "sk-ant-x"), (AiProvider.Gemini, "AIzaX"), (AiProvider.OpenAI, "sk-x"), (AiProvider.OpenRouter, "sk-or-x") })
        {
            var refused = await Assert.ThrowsExactlyAsync<AiException>(() => AiDescriber.CheckKeyAsync(provider, key, CancellationToken.None));
            Assert.IsTrue(refused.KeyRefused, provider + ": " + refused.Message);
            StringAssert.StartsWith(refused.Message, AiDescriber.Company(provider) + " didn't accept the key.");
        }
    }

    [TestMethod]
    public async Task RefusedKeysAndEmptyAccountsAreToldApart()
    {
        AiPicture picture = Picture();
        var ask = new List<AiTurn> { new(true, "Describe this picture.") };
        foreach (var (provider, model) in new[] { (AiProvider.Claude, "claude-haiku-4-5-20251001"), (AiProvider.OpenAI, "gpt-4o"), (AiProvider.OpenRouter, "google/gemini-2.5-flash") })
        {
            string broke = provider switch { AiProvider.Claude => "sk-ant-standin-broke", AiProvider.OpenAI => "sk-standin-broke", _ => "sk-or-standin-broke" };
            var e = await Assert.ThrowsExactlyAsync<AiException>(() => AiDescriber.AskAsync(provider, broke, model, picture, "a.png", ask, CancellationToken.None));
            Assert.IsTrue(e.OutOfCredit && !e.KeyRefused, provider + ": " + e.Message);
            StringAssert.StartsWith(e.Message, "Your " + AiDescriber.Company(provider) + " account is out of credit.");
        }
        // Google's free use runs out for a while rather than for good.
        var limit = await Assert.ThrowsExactlyAsync<AiException>(() =>
            AiDescriber.AskAsync(AiProvider.Gemini, "AIzaStandinBroke", "gemini-2.5-flash", picture, "a.png", ask, CancellationToken.None));
        Assert.IsFalse(limit.OutOfCredit || limit.KeyRefused);
        StringAssert.StartsWith(limit.Message, "Google says this key has reached its limit for now.");

        var refused = await Assert.ThrowsExactlyAsync<AiException>(() =>
            AiDescriber.AskAsync(AiProvider.Claude, "sk-ant-revoked", "claude-haiku-4-5-20251001", picture, "a.png", ask, CancellationToken.None));
        Assert.IsTrue(refused.KeyRefused && !refused.OutOfCredit);
        var gone = await Assert.ThrowsExactlyAsync<AiException>(() =>
            AiDescriber.AskAsync(AiProvider.OpenAI, "sk-standin-good", "gpt-3", picture, "a.png", ask, CancellationToken.None));
        StringAssert.StartsWith(gone.Message, "OpenAI doesn't offer that model any more.");
    }

    [TestMethod]
    public void OtherRefusalsAreNeitherAKeyNorCredit()
    {
        AiException busy = AiHttp.Failure(AiProvider.OpenAI, (HttpStatusCode)429,
            """{"error":{"message":"Rate limit reached","type":"requests","code":"rate_limit_exceeded"}}""");
        StringAssert.StartsWith(busy.Message, "OpenAI is busy right now.");
        AiException moderated = AiHttp.Failure(AiProvider.OpenRouter, HttpStatusCode.Forbidden, """{"error":{"message":"flagged","code":403}}""");
        Assert.IsFalse(moderated.KeyRefused);
        AiException overloaded = AiHttp.Failure(AiProvider.Claude, (HttpStatusCode)529,
            """{"type":"error","error":{"type":"overloaded_error","message":"Overloaded"}}""");
        Assert.AreEqual("Anthropic had a problem answering (529). It said: Overloaded.", overloaded.Message);
        Assert.IsFalse(overloaded.KeyRefused || overloaded.OutOfCredit);
        // A 400 from Anthropic is out of credit only when it says so.
        Assert.IsFalse(AiHttp.Failure(AiProvider.Claude, HttpStatusCode.BadRequest, """{"error":{"message":"messages: Field required"}}""").OutOfCredit);
    }

    [TestMethod]
    public void RepliesAreReadForTheAnswerTheTokensAndWhetherTheyWereCutShort()
    {
        AiReply gemini = GeminiClient.Reply(JsonNode.Parse("""
            {"candidates":[{"content":{"parts":[{"text":"working it out","thought":true},{"text":"A cat."}]},"finishReason":"MAX_TOKENS"}],
             "usageMetadata":{"promptTokenCount":1300,"cachedContentTokenCount":1000,"candidatesTokenCount":4,"thoughtsTokenCount":96}}
            """)!);
        Assert.AreEqual(new AiReply("A cat.", 300, 100, 0, 1000, null, true), gemini);
        Assert.AreEqual("Google wouldn't answer about this picture (safety).",
            Assert.ThrowsExactly<AiException>(() => GeminiClient.Reply(JsonNode.Parse("""{"promptFeedback":{"blockReason":"SAFETY"}}""")!)).Message);

        AiReply openAI = OpenAIClient.Reply(JsonNode.Parse("""
            {"choices":[{"message":{"content":"A dog."},"finish_reason":"length"}],
             "usage":{"prompt_tokens":900,"completion_tokens":50,"prompt_tokens_details":{"cached_tokens":800},"cost":0.00125}}
            """)!);
        Assert.AreEqual(new AiReply("A dog.", 100, 50, 0, 800, 0.00125m, true), openAI);

        AiReply claude = ClaudeClient.Reply(JsonNode.Parse("""
            {"content":[{"type":"text","text":"A bird."}],"stop_reason":"end_turn",
             "usage":{"input_tokens":20,"output_tokens":5,"cache_creation_input_tokens":1500,"cache_read_input_tokens":0}}
            """)!);
        Assert.AreEqual(new AiReply("A bird.", 20, 5, 1500, 0, null, false), claude);
    }

    // ---------------------------------------------------------------- prices and cost

    [TestMethod]
    public async Task PricesComeFromOpenRoutersListForEveryMakerPerMillionTokens()
    {
        Assert.AreEqual(new AiPrice(3m, 15m, 0.3m, 3.75m), await AiDescriber.PriceAsync(AiProvider.Claude, "claude-sonnet-4-5-20250929", CancellationToken.None));
        Assert.AreEqual(new AiPrice(0.8m, 4m, 0.08m, 1m), AiDescriber.PriceNow(AiProvider.Claude, "claude-3-5-haiku-20241022"));
        Assert.AreEqual(0.15m, AiDescriber.PriceNow(AiProvider.OpenAI, "gpt-4o-mini")?.Input);
        Assert.AreEqual(10m, AiDescriber.PriceNow(AiProvider.Gemini, "gemini-2.5-pro")?.Output);
        Assert.IsNull(AiDescriber.PriceNow(AiProvider.OpenRouter, "openrouter/auto"), "a price that depends on the model chosen");
        Assert.IsNull(await AiDescriber.PriceAsync(AiProvider.OpenAI, "gpt-2", CancellationToken.None));
        Assert.AreEqual("Claude Sonnet 4.5, $3 per million tokens read, $15 written",
            AiDescriber.ModelLabel(AiProvider.Claude, new AiModel("claude-sonnet-4-5-20250929", "Claude Sonnet 4.5")));
    }

    [TestMethod]
    public void CostIsTheProvidersOwnFigureOrWorkedOutFromThePrice()
    {
        var price = new AiPrice(3m, 15m, 0.3m, null);
        Assert.AreEqual(0.0042m, AiDescriber.CostOf(new AiReply("", 1000, 0, 0, 0, 0.0042m, false), price));
        // 1,000 in at $3, 200 out at $15, 10,000 read from the cache at $0.30, 2,000 written to it at the input price.
        Assert.AreEqual(0.003m + 0.003m + 0.003m + 0.006m, AiDescriber.CostOf(new AiReply("", 1000, 200, 2000, 10_000, null, false), price));
        Assert.IsNull(AiDescriber.CostOf(new AiReply("", 1000, 200, 0, 0, null, false), null));

        Assert.AreEqual("Nothing spent yet.", AiDescriber.CostSentence(0, false, 0));
        Assert.AreEqual("Spent so far: $0.02, for 2 answers.", AiDescriber.CostSentence(0.015m, false, 2));
        Assert.AreEqual("Spent so far: not known, for 1 answer.", AiDescriber.CostSentence(0, true, 1));
        Assert.AreEqual("Spent so far: at least less than 1 cent, for 3 answers; the cost of some isn't known.", AiDescriber.CostSentence(0.004m, true, 3));
    }

    // ---------------------------------------------------------------- keys and pictures

    [TestMethod]
    public void KeysOfTheWrongKindAreRefusedBeforeAnythingIsSent()
    {
        Assert.IsNull(AiDescriber.WrongKind(AiProvider.Claude, " sk-ant-api03-abc "));
        Assert.IsNull(AiDescriber.WrongKind(AiProvider.Gemini, "AIzaSyAbc"));
        Assert.IsNull(AiDescriber.WrongKind(AiProvider.OpenAI, "sk-proj-abc"));
        Assert.IsNull(AiDescriber.WrongKind(AiProvider.OpenRouter, "sk-or-v1-abc"));
        Assert.AreEqual("That's an OpenRouter key, not an OpenAI one. OpenAI keys start with sk-.", AiDescriber.WrongKind(AiProvider.OpenAI, "sk-or-v1-abc"));
        Assert.AreEqual("That's a Google key, not an Anthropic one. Anthropic keys start with sk-ant-.", AiDescriber.WrongKind(AiProvider.Claude, "AIzaSyAbc"));
        Assert.AreEqual("That doesn't look like a Google key. Google keys start with AIza.", AiDescriber.WrongKind(AiProvider.Gemini, "hello"));
        Assert.AreEqual("Paste your OpenAI key first.", AiDescriber.WrongKind(AiProvider.OpenAI, "  "));
        Assert.AreEqual("A key has no spaces in it. Copy it again, whole, and paste it.", AiDescriber.WrongKind(AiProvider.OpenAI, "sk-abc def"));
    }

    [TestMethod]
    public void PicturesGoAsTheyAreWhenTakenAndAreOtherwiseMadeSmallerOrConverted()
    {
        byte[] png = RedAndBlue(ImageFormat.Png);
        AiPicture same = AiDescriber.PreparePicture(png, null);
        Assert.AreSame(png, same.Bytes);
        Assert.AreEqual(("image/png", 60, 30), (same.MediaType, same.Width, same.Height));

        AiPicture bmp = AiDescriber.PreparePicture(RedAndBlue(ImageFormat.Bmp), @"C:\flag.bmp");
        Assert.AreEqual(("image/jpeg", 60, 30), (bmp.MediaType, bmp.Width, bmp.Height));
        CollectionAssert.AreEqual(new byte[] { 0xFF, 0xD8, 0xFF }, bmp.Bytes[..3]);

        using (var wide = new Bitmap(3200, 1000, PixelFormat.Format32bppArgb))
        using (var stream = new MemoryStream())
        {
            using (var g = Graphics.FromImage(wide)) g.Clear(Color.FromArgb(128, 0, 128, 0));
            wide.Save(stream, ImageFormat.Png);
            AiPicture smaller = AiDescriber.PreparePicture(stream.ToArray(), null);
            // See-through parts stay see-through, so it stays a PNG, no longer than 1568 on a side.
            Assert.AreEqual(("image/png", 1568, 490), (smaller.MediaType, smaller.Width, smaller.Height));
        }

        // WebP goes as it is, its size read from its header (here a lossless 300 by 200 one).
        byte[] webp = [.. "RIFF"u8, 0, 0, 0, 0, .. "WEBPVP8L"u8, 0, 0, 0, 0, 0x2F, 0x2B, 0xC1, 0x31, 0x00, 0, 0, 0, 0, 0];
        AiPicture kept = AiDescriber.PreparePicture(webp, null);
        Assert.AreEqual(("image/webp", 300, 200), (kept.MediaType, kept.Width, kept.Height));

        Assert.AreEqual("notes.png isn't a picture that can be described.",
            Assert.ThrowsExactly<AiException>(() => AiDescriber.PreparePicture("not a picture"u8.ToArray(), @"C:\notes.png")).Message);
    }
}
