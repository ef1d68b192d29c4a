using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ExplorerNative;

/// <summary>
/// Everything about asking an AI model about a picture that is not the window itself: the
/// providers and their names, checking a key, the models and their prices, preparing the picture,
/// asking, and what it all cost.
/// </summary>
internal static class AiDescriber
{
    // What the services take, and what can be turned into something they take.
    private static readonly HashSet<string> PictureExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff",
    };

    /// <summary>Whether the file is a picture that can be described, going by its name.</summary>
    public static bool IsPicture(string path) => PictureExtensions.Contains(Path.GetExtension(path));

    /// <summary>Every provider, in the order they are offered.</summary>
    public static IReadOnlyList<AiProvider> Providers { get; } =
        [AiProvider.Claude, AiProvider.Gemini, AiProvider.OpenAI, AiProvider.OpenRouter];

    /// <summary>The provider chosen to begin with. Always one of <see cref="Providers"/>.</summary>
    public static AiProvider Preferred() => AiProvider.Claude;

    /// <summary>What the provider's models are called.</summary>
    public static string Name(AiProvider provider) => provider switch
    {
        AiProvider.Claude => "Claude",
        AiProvider.Gemini => "Gemini",
        AiProvider.OpenAI => "ChatGPT",
        _ => "OpenRouter",
    };

    /// <summary>Who runs the service.</summary>
    public static string Company(AiProvider provider) => provider switch
    {
        AiProvider.Claude => "Anthropic",
        AiProvider.Gemini => "Google",
        AiProvider.OpenAI => "OpenAI",
        _ => "OpenRouter",
    };

    /// <summary>How the provider charges, in a few words.</summary>
    public static string Pricing(AiProvider provider) => provider switch
    {
        AiProvider.Claude => "pay as you go, for what it reads and writes",
        AiProvider.Gemini => "free up to a daily limit, then pay as you go",
        AiProvider.OpenAI => "pay as you go, from credit bought ahead",
        _ => "one key for many makers' models, some of them free",
    };

    /// <summary>How to get a key from the provider, step by step.</summary>
    public static string KeySteps(AiProvider provider) => provider switch
    {
        AiProvider.Claude => "1. Open the Anthropic website and sign in. 2. Add some credit under Billing. "
                             + "3. Under API keys, choose Create key and copy it. 4. Paste it below. It starts with sk-ant-.",
        AiProvider.Gemini => "1. Open Google AI Studio and sign in with a Google account. "
                             + "2. Choose Create API key and copy it. 3. Paste it below. It starts with AIza.",
        AiProvider.OpenAI => "1. Open the OpenAI platform website and sign in. 2. Add some credit under Billing. "
                             + "3. Under API keys, choose Create new secret key and copy it. 4. Paste it below. It starts with sk-.",
        _ => "1. Open the OpenRouter website and sign in. 2. Add credit if you want models that charge. "
             + "3. Under Keys, choose Create key and copy it. 4. Paste it below. It starts with sk-or-.",
    };

    /// <summary>The address of the provider's page for making a key.</summary>
    public static string KeyPage(AiProvider provider) => provider switch
    {
        AiProvider.Claude => "https://console.anthropic.com/settings/keys",
        AiProvider.Gemini => "https://aistudio.google.com/app/apikey",
        AiProvider.OpenAI => "https://platform.openai.com/api-keys",
        _ => "https://openrouter.ai/settings/keys",
    };

    // How each provider's keys begin. OpenAI's is the shortest, so it is tried last.
    private static string KeyStart(AiProvider provider) => provider switch
    {
        AiProvider.Claude => "sk-ant-",
        AiProvider.Gemini => "AIza",
        AiProvider.OpenAI => "sk-",
        _ => "sk-or-",
    };

    private static AiProvider? KindOf(string key) =>
        key.StartsWith("sk-ant-", StringComparison.Ordinal) ? AiProvider.Claude
        : key.StartsWith("sk-or-", StringComparison.Ordinal) ? AiProvider.OpenRouter
        : key.StartsWith("AIza", StringComparison.Ordinal) ? AiProvider.Gemini
        : key.StartsWith("sk-", StringComparison.Ordinal) ? AiProvider.OpenAI
        : null;

    private static string WithArticle(string company) => ("AEIOU".Contains(company[0]) ? "an " : "a ") + company;

    /// <summary>Why a key can't be this provider's, in words for a person, or null when it may be.</summary>
    public static string? WrongKind(AiProvider provider, string key)
    {
        key = (key ?? "").Trim();
        string company = Company(provider);
        if (key.Length == 0) return "Paste your " + company + " key first.";
        if (key.Any(char.IsWhiteSpace)) return "A key has no spaces in it. Copy it again, whole, and paste it.";
        AiProvider? kind = KindOf(key);
        if (kind == provider) return null;
        string begins = " " + company + " keys start with " + KeyStart(provider) + ".";
        return kind is { } other
            ? "That's " + WithArticle(Company(other)) + " key, not " + WithArticle(company) + " one." + begins
            : "That doesn't look like " + WithArticle(company) + " key." + begins;
    }

    /// <summary>Checks a key with the provider and gives the models it can use to describe a picture.
    /// Throws <see cref="AiException"/> when the key is refused.</summary>
    public static async Task<IReadOnlyList<AiModel>> CheckKeyAsync(AiProvider provider, string key, CancellationToken token)
    {
        IReadOnlyList<AiModel> models = provider switch
        {
            AiProvider.Claude => await ClaudeClient.ModelsAsync(key, token).ConfigureAwait(false),
            AiProvider.Gemini => await GeminiClient.ModelsAsync(key, token).ConfigureAwait(false),
            AiProvider.OpenAI => await OpenAIClient.ModelsAsync(key, token).ConfigureAwait(false),
            _ => await OpenRouterClient.ModelsAsync(key, token).ConfigureAwait(false),
        };
        if (models.Count == 0)
            throw new AiException(Company(provider) + " accepted the key, but offers it no model that can see pictures.");
        return models;
    }

    /// <summary>The id of the model to use when none was chosen.</summary>
    public static string Recommended(AiProvider provider, IReadOnlyList<AiModel> models)
    {
        if (models.Count == 0) return "";
        // Good at pictures for what they cost, best first.
        string[] liked = provider switch
        {
            AiProvider.Claude => ["sonnet"],
            AiProvider.Gemini => ["gemini-2.5-flash", "gemini-flash-latest"],
            AiProvider.OpenAI => ["gpt-4.1-mini", "gpt-4o-mini", "gpt-5-mini", "gpt-4o"],
            _ => ["google/gemini-2.5-flash", "openai/gpt-4.1-mini", "anthropic/claude-sonnet-4.5", "openai/gpt-4o-mini"],
        };
        foreach (string like in liked)
        {
            // Claude's list comes newest first, so the first Sonnet is the newest.
            AiModel? found = provider == AiProvider.Claude
                ? models.FirstOrDefault(m => m.Id.Contains(like, StringComparison.Ordinal))
                : models.FirstOrDefault(m => m.Id == like);
            if (found is not null) return found.Id;
        }
        return models[0].Id;
    }

    /// <summary>A model as the list shows it, with its price once known.</summary>
    public static string ModelLabel(AiProvider provider, AiModel model)
    {
        string label = model.Name.Length > 0 ? model.Name : model.Id;
        if (PriceNow(provider, model.Id) is not { } price) return label;
        if (price.Input == 0 && price.Output == 0) return label + ", free";
        return label + ", " + Dollars(price.Input) + " per million tokens read, " + Dollars(price.Output) + " written";
    }

    // 3 is $3, 2.5 is $2.50, 0.075 is $0.075.
    private static string Dollars(decimal amount) =>
        "$" + (amount == decimal.Truncate(amount) ? amount.ToString("0", CultureInfo.InvariantCulture)
              : amount.ToString("0.00##", CultureInfo.InvariantCulture));

    // Prices found so far, by provider and model; a model OpenRouter doesn't list is kept as null.
    private static readonly ConcurrentDictionary<(AiProvider, string), AiPrice?> Prices = new();

    /// <summary>The price of a model in OpenRouter's list: the maker's own name for it matched
    /// against OpenRouter's, which puts the maker in front, writes versions with dots and mostly
    /// leaves out dates.</summary>
    private static AiPrice? FindPrice(AiProvider provider,
        IReadOnlyList<(string Id, string Name, AiPrice? Price, bool SeesPictures)> catalogue, string model)
    {
        if (provider == AiProvider.OpenRouter)
            return catalogue.FirstOrDefault(m => m.Id == model).Price;
        string maker = provider switch
        {
            AiProvider.Claude => "anthropic/",
            AiProvider.Gemini => "google/",
            _ => "openai/",
        };
        var theirs = catalogue.Where(m => m.Id.StartsWith(maker, StringComparison.Ordinal) && !m.Id.Contains(':'))
            .Select(m => (Key: m.Id[maker.Length..].Replace('.', '-'), m.Price)).ToList();
        string wanted = model.Trim().ToLowerInvariant().Replace('.', '-');
        foreach (var m in theirs) if (m.Key == wanted) return m.Price;
        string undated = Undated(wanted);
        foreach (var m in theirs) if (Undated(m.Key) == undated) return m.Price;
        return null;
    }

    private static string Undated(string id) => Regex.Replace(id, @"-(\d{8}|\d{4}-\d{2}-\d{2}|latest)$", "");

    /// <summary>Looks up what a model costs, or null when that can't be found out. The answer is
    /// kept for <see cref="ModelLabel"/> and <see cref="PriceNow"/>.</summary>
    public static async Task<AiPrice?> PriceAsync(AiProvider provider, string model, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(model)) return null;
        if (Prices.TryGetValue((provider, model), out AiPrice? known)) return known;
        try
        {
            var catalogue = await OpenRouterClient.CatalogueAsync(token).ConfigureAwait(false);
            return Prices[(provider, model)] = FindPrice(provider, catalogue, model);
        }
        // No price is no reason to stop; the next look-up tries again.
        catch (AiException) { return null; }
    }

    /// <summary>What a model costs, if it has already been looked up.</summary>
    public static AiPrice? PriceNow(AiProvider provider, string model)
    {
        if (string.IsNullOrWhiteSpace(model)) return null;
        if (Prices.TryGetValue((provider, model), out AiPrice? known)) return known;
        // Once the list has arrived for one model, every other model's price is in it too.
        return OpenRouterClient.CatalogueNow is { } catalogue ? Prices[(provider, model)] = FindPrice(provider, catalogue, model) : null;
    }

    /// <summary>
    /// What one answer cost in dollars: the provider's own figure when it gave one, else worked out
    /// from the price, or null when neither is known. Prices are in dollars per million tokens;
    /// the input count leaves out the cached tokens, which are charged at their own price where
    /// there is one and at the input price where not.
    /// </summary>
    public static decimal? CostOf(AiReply reply, AiPrice? price)
    {
        if (reply.Cost is { } known) return known;
        if (price is null) return null;
        decimal sum = reply.InputTokens * price.Input
                    + reply.OutputTokens * price.Output
                    + reply.CacheReadTokens * (price.CacheRead ?? price.Input)
                    + reply.CacheWriteTokens * (price.CacheWrite ?? price.Input);
        return sum / 1_000_000m;
    }

    /// <summary>What has been spent so far, as a sentence.</summary>
    public static string CostSentence(decimal spent, bool unknown, int answers)
    {
        if (answers <= 0) return "Nothing spent yet.";
        string forAnswers = ", for " + answers.ToString(CultureInfo.InvariantCulture) + (answers == 1 ? " answer." : " answers.");
        if (unknown && spent <= 0) return "Spent so far: not known" + forAnswers;
        string amount = spent <= 0 ? "nothing"
                      : spent < 0.01m ? "less than 1 cent"
                      : "$" + spent.ToString("0.00", CultureInfo.InvariantCulture);
        if (unknown) return "Spent so far: at least " + amount + forAnswers.TrimEnd('.') + "; the cost of some isn't known.";
        return "Spent so far: " + amount + forAnswers;
    }

    /// <summary>Who is answering, as the conversation names it.</summary>
    public static string Speaker(AiProvider provider, string model)
    {
        if (provider != AiProvider.OpenRouter) return Name(provider);
        // Through OpenRouter the model itself answers: google/gemini-2.5-flash:free is gemini-2.5-flash.
        string id = (model ?? "").Trim();
        id = id[(id.LastIndexOf('/') + 1)..];
        int colon = id.IndexOf(':');
        if (colon >= 0) id = id[..colon];
        return id.Length > 0 ? id : Name(provider);
    }

    /// <summary>A message cut down to one short sentence or so, to be read out after other words.</summary>
    public static string Short(string message)
    {
        // Line breaks and runs of spaces become single spaces.
        string text = string.Join(' ', (message ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (text.Length == 0) return "no reason was given.";
        const int most = 200;
        if (text.Length > most)
        {
            int cut = text.LastIndexOf(' ', most);
            text = text[..(cut > most / 2 ? cut : most)].TrimEnd(',', ';', ':') + "…";
        }
        char last = text[^1];
        return last is '.' or '!' or '?' or '…' ? text : text + ".";
    }

    /// <summary>The question asked by itself when a picture is opened.</summary>
    public static string FirstQuestion(bool brief) => brief
        ? "Describe this picture in one or two sentences."
        : "Describe this picture for someone who can't see it. Start with what it shows as a whole, then the details "
          + "that matter, and read out any text in it word for word.";

    /// <summary>Makes a picture ready to send: a type the services take, and no bigger than they
    /// want. <paramref name="localPath"/> is null for a picture that is not on this PC.</summary>
    public static AiPicture PreparePicture(byte[] bytes, string? localPath)
    {
        string what = localPath is null ? "The picture" : Path.GetFileName(localPath);
        string? type = TypeOf(bytes);
        if (type is null) throw new AiException(what + " isn't a picture that can be described.");
        if (type == "image/webp")
        {
            // Windows can't draw WebP here, so it goes as it is; every service takes it.
            if (bytes.Length > MostBytes) throw new AiException(what + " is too big to send, and a WebP picture can't be made smaller here.");
            var (w, h) = WebPSize(bytes);
            return new AiPicture(bytes, type, w, h);
        }
        Image image;
        try { image = Image.FromStream(new MemoryStream(bytes, false)); }
        catch (Exception e) when (e is ArgumentException or ExternalException or OutOfMemoryException)
        {
            throw new AiException(what + " couldn't be opened as a picture; it may be damaged.");
        }
        using (image)
        {
            RotateFlipType turn = TurnFor(image);
            bool taken = type is "image/jpeg" or "image/png" or "image/gif";
            if (taken && bytes.Length <= MostBytes && Math.Max(image.Width, image.Height) <= LongestSide && turn == RotateFlipType.RotateNoneFlipNone)
                return new AiPicture(bytes, type, image.Width, image.Height);

            double scale = Math.Min(1.0, (double)LongestSide / Math.Max(image.Width, image.Height));
            int width = Math.Max(1, (int)Math.Round(image.Width * scale)), height = Math.Max(1, (int)Math.Round(image.Height * scale));
            bool seeThrough = Image.IsAlphaPixelFormat(image.PixelFormat) || (image.Flags & (int)ImageFlags.HasAlpha) != 0;
            using var small = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(small))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                // A JPEG has no see-through parts, so they become white as on a page.
                if (!seeThrough) g.Clear(Color.White);
                g.DrawImage(image, new Rectangle(0, 0, width, height));
            }
            small.RotateFlip(turn);
            if (seeThrough)
            {
                byte[] png = Encode(small, ImageFormat.Png, null);
                if (png.Length <= MostBytes) return new AiPicture(png, "image/png", small.Width, small.Height);
                using var flat = new Bitmap(small.Width, small.Height, PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(flat)) { g.Clear(Color.White); g.DrawImage(small, 0, 0); }
                return new AiPicture(Encode(flat, ImageFormat.Jpeg, 85), "image/jpeg", flat.Width, flat.Height);
            }
            return new AiPicture(Encode(small, ImageFormat.Jpeg, 85), "image/jpeg", small.Width, small.Height);
        }
    }

    // The services want pictures no longer than this on any side, and no bigger than this in
    // bytes, so that the picture still fits in 5 MB once written as Base64.
    private const int LongestSide = 1568;
    private const int MostBytes = 3_750_000;

    /// <summary>The picture's type from its first bytes, or null for something else.</summary>
    private static string? TypeOf(byte[] b)
    {
        bool At(int i, params byte[] sign) => b.Length >= i + sign.Length && b.AsSpan(i, sign.Length).SequenceEqual(sign);
        if (At(0, 0xFF, 0xD8, 0xFF)) return "image/jpeg";
        if (At(0, 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A)) return "image/png";
        if (At(0, (byte)'G', (byte)'I', (byte)'F', (byte)'8')) return "image/gif";
        if (At(0, (byte)'R', (byte)'I', (byte)'F', (byte)'F') && At(8, (byte)'W', (byte)'E', (byte)'B', (byte)'P')) return "image/webp";
        if (At(0, (byte)'B', (byte)'M')) return "image/bmp";
        if (At(0, (byte)'I', (byte)'I', 42, 0) || At(0, (byte)'M', (byte)'M', 0, 42)) return "image/tiff";
        return null;
    }

    /// <summary>A WebP picture's size from its header, or 0 by 0 where the header is not one known.</summary>
    private static (int Width, int Height) WebPSize(byte[] b)
    {
        if (b.Length < 30) return (0, 0);
        string chunk = System.Text.Encoding.ASCII.GetString(b, 12, 4);
        if (chunk == "VP8X") return (1 + (b[24] | b[25] << 8 | b[26] << 16), 1 + (b[27] | b[28] << 8 | b[29] << 16));
        if (chunk == "VP8L")
        {
            int bits = b[21] | b[22] << 8 | b[23] << 16 | b[24] << 24;
            return (1 + (bits & 0x3FFF), 1 + (bits >> 14 & 0x3FFF));
        }
        if (chunk == "VP8 ") return ((b[26] | b[27] << 8) & 0x3FFF, (b[28] | b[29] << 8) & 0x3FFF);
        return (0, 0);
    }

    /// <summary>How to turn the picture so that it stands the way the camera held it.</summary>
    private static RotateFlipType TurnFor(Image image)
    {
        try
        {
            if (!image.PropertyIdList.Contains(0x0112)) return RotateFlipType.RotateNoneFlipNone;
            byte[]? value = image.GetPropertyItem(0x0112)?.Value;
            if (value is not { Length: >= 2 }) return RotateFlipType.RotateNoneFlipNone;
            return BitConverter.ToUInt16(value, 0) switch
            {
                2 => RotateFlipType.RotateNoneFlipX,
                3 => RotateFlipType.Rotate180FlipNone,
                4 => RotateFlipType.Rotate180FlipX,
                5 => RotateFlipType.Rotate90FlipX,
                6 => RotateFlipType.Rotate90FlipNone,
                7 => RotateFlipType.Rotate270FlipX,
                8 => RotateFlipType.Rotate270FlipNone,
                _ => RotateFlipType.RotateNoneFlipNone,
            };
        }
        catch (Exception e) when (e is ArgumentException or ExternalException) { return RotateFlipType.RotateNoneFlipNone; }
    }

    private static byte[] Encode(Bitmap picture, ImageFormat format, long? quality)
    {
        using var output = new MemoryStream();
        if (quality is { } q && ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == format.Guid) is { } codec)
        {
            using var settings = new EncoderParameters(1);
            settings.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, q);
            picture.Save(output, codec, settings);
        }
        else picture.Save(output, format);
        return output.ToArray();
    }

    /// <summary>Asks about the picture, with the conversation so far, the last turn being the
    /// question. Throws <see cref="AiException"/> when the key is refused or the credit is gone.</summary>
    public static async Task<AiReply> AskAsync(AiProvider provider, string key, string model, AiPicture picture,
        string fileName, IReadOnlyList<AiTurn> turns, CancellationToken token)
    {
        string system = "You describe pictures for a person who is blind or has low vision, in a file manager. "
                        + "The picture is the file called " + fileName + ". Your answers are read aloud by a screen reader, "
                        + "so write plain sentences: no Markdown, headings, tables, asterisks or bullet symbols. "
                        + "Be accurate, and say so when you aren't sure of something.";
        AiReply reply = provider switch
        {
            AiProvider.Claude => await ClaudeClient.AskAsync(key, model, picture, system, turns, MostTokens, token).ConfigureAwait(false),
            AiProvider.Gemini => await GeminiClient.AskAsync(key, model, picture, system, turns, MostTokens, token).ConfigureAwait(false),
            _ => await OpenAIClient.AskAsync(provider, key, model, picture, system, turns, MostTokens, token).ConfigureAwait(false),
        };
        if (reply.Text.Length == 0)
            throw new AiException(Speaker(provider, model) + (reply.CutShort ? " ran out of room before it could answer." : " sent an empty answer."));
        return reply;
    }

    // The longest answer asked for, in tokens: a long description, with room for a model that
    // thinks first.
    private const int MostTokens = 2048;
}
