using System.Globalization;
using System.Text.Json.Nodes;

namespace ExplorerNative;

/// <summary>
/// OpenRouter's own calls: checking a key, and its list of models with their prices, which also
/// gives the prices of the other makers' models. Questions go through <see cref="OpenAIClient"/>.
/// </summary>
internal static class OpenRouterClient
{
    // The list is the same for everyone and changes rarely, so it is fetched once and kept.
    private static Task<IReadOnlyList<(string Id, string Name, AiPrice? Price, bool SeesPictures)>>? _catalogue;
    private static readonly object Gate = new();

    /// <summary>The list once it has arrived, or null before then.</summary>
    public static IReadOnlyList<(string Id, string Name, AiPrice? Price, bool SeesPictures)>? CatalogueNow =>
        _catalogue is { IsCompletedSuccessfully: true } done ? done.Result : null;

    /// <summary>Every model OpenRouter offers, with its price in dollars per million tokens.</summary>
    public static Task<IReadOnlyList<(string Id, string Name, AiPrice? Price, bool SeesPictures)>> CatalogueAsync(CancellationToken token)
    {
        lock (Gate)
        {
            // A list that failed to arrive is asked for again next time.
            if (_catalogue is null || _catalogue.IsFaulted || _catalogue.IsCanceled) _catalogue = FetchAsync(token);
            return _catalogue;
        }
    }

    /// <summary>Forgets the list, so the next look-up fetches it again.</summary>
    public static void Forget()
    {
        lock (Gate) _catalogue = null;
    }

    private static async Task<IReadOnlyList<(string Id, string Name, AiPrice? Price, bool SeesPictures)>> FetchAsync(CancellationToken token)
    {
        JsonNode answer = await AiHttp.SendAsync(AiProvider.OpenRouter,
            AiHttp.Request(AiProvider.OpenRouter, HttpMethod.Get, "/v1/models", null), token).ConfigureAwait(false);
        var list = new List<(string, string, AiPrice?, bool)>();
        foreach (JsonNode? m in answer["data"] as JsonArray ?? [])
        {
            string id = AiHttp.Text(m?["id"]);
            if (id.Length == 0) continue;
            string name = AiHttp.Text(m?["name"]);
            JsonNode? architecture = m?["architecture"];
            bool sees = (architecture?["input_modalities"] as JsonArray ?? []).Any(x => AiHttp.Text(x) == "image")
                        && (architecture?["output_modalities"] is not JsonArray output || output.Any(x => AiHttp.Text(x) == "text"));
            list.Add((id, name.Length > 0 ? name : id, Price(m?["pricing"]), sees));
        }
        return list;
    }

    /// <summary>A price from OpenRouter's pricing, which is in dollars per token; null where the
    /// price depends on the model chosen for each request.</summary>
    public static AiPrice? Price(JsonNode? pricing)
    {
        decimal? input = PerMillion(pricing?["prompt"]), output = PerMillion(pricing?["completion"]);
        if (input is not { } i || output is not { } o || i < 0 || o < 0) return null;
        return new AiPrice(i, o, PerMillion(pricing?["input_cache_read"]), PerMillion(pricing?["input_cache_write"]));
    }

    private static decimal? PerMillion(JsonNode? perToken) =>
        decimal.TryParse(AiHttp.Text(perToken), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal dollars)
            ? dollars * 1_000_000m : null;

    /// <summary>Checks the key, then gives the models that can see pictures.</summary>
    public static async Task<IReadOnlyList<AiModel>> ModelsAsync(string key, CancellationToken token)
    {
        await AiHttp.SendAsync(AiProvider.OpenRouter,
            AiHttp.Request(AiProvider.OpenRouter, HttpMethod.Get, "/v1/key", key), token).ConfigureAwait(false);
        var catalogue = await CatalogueAsync(token).ConfigureAwait(false);
        return catalogue.Where(m => m.SeesPictures).Select(m => new AiModel(m.Id, m.Name)).ToList();
    }
}
