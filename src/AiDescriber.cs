using System.Globalization;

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
    public static AiProvider Preferred() => throw new NotImplementedException("AI picture descriptions");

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
    public static string Pricing(AiProvider provider) => throw new NotImplementedException("AI picture descriptions");

    /// <summary>How to get a key from the provider, step by step.</summary>
    public static string KeySteps(AiProvider provider) => throw new NotImplementedException("AI picture descriptions");

    /// <summary>The address of the provider's page for making a key.</summary>
    public static string KeyPage(AiProvider provider) => throw new NotImplementedException("AI picture descriptions");

    /// <summary>Why a key can't be this provider's, in words for a person, or null when it may be.</summary>
    public static string? WrongKind(AiProvider provider, string key) => throw new NotImplementedException("AI picture descriptions");

    /// <summary>Checks a key with the provider and gives the models it can use to describe a picture.
    /// Throws <see cref="AiException"/> when the key is refused.</summary>
    public static Task<IReadOnlyList<AiModel>> CheckKeyAsync(AiProvider provider, string key, CancellationToken token) =>
        throw new NotImplementedException("AI picture descriptions");

    /// <summary>The id of the model to use when none was chosen.</summary>
    public static string Recommended(AiProvider provider, IReadOnlyList<AiModel> models) =>
        throw new NotImplementedException("AI picture descriptions");

    /// <summary>A model as the list shows it, with its price once known.</summary>
    public static string ModelLabel(AiProvider provider, AiModel model) =>
        throw new NotImplementedException("AI picture descriptions");

    /// <summary>Looks up what a model costs, or null when that can't be found out. The answer is
    /// kept for <see cref="ModelLabel"/> and <see cref="PriceNow"/>.</summary>
    public static Task<AiPrice?> PriceAsync(AiProvider provider, string model, CancellationToken token) =>
        throw new NotImplementedException("AI picture descriptions");

    /// <summary>What a model costs, if it has already been looked up.</summary>
    public static AiPrice? PriceNow(AiProvider provider, string model) =>
        throw new NotImplementedException("AI picture descriptions");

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
    public static string Speaker(AiProvider provider, string model) =>
        throw new NotImplementedException("AI picture descriptions");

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
    public static AiPicture PreparePicture(byte[] bytes, string? localPath) =>
        throw new NotImplementedException("AI picture descriptions");

    /// <summary>Asks about the picture, with the conversation so far, the last turn being the
    /// question. Throws <see cref="AiException"/> when the key is refused or the credit is gone.</summary>
    public static Task<AiReply> AskAsync(AiProvider provider, string key, string model, AiPicture picture,
        string fileName, IReadOnlyList<AiTurn> turns, CancellationToken token) =>
        throw new NotImplementedException("AI picture descriptions");
}
