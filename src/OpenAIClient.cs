using System.Text.Json.Nodes;

namespace ExplorerNative;

/// <summary>
/// The Chat Completions form, which OpenAI and OpenRouter both speak: the models a key can use,
/// and a question about a picture.
/// </summary>
internal static class OpenAIClient
{
    // Model families that take pictures; the rest of OpenAI's list is audio, speech, embeddings,
    // pictures made rather than read, and older text-only models.
    private static readonly string[] SeeingFamilies = ["gpt-4o", "gpt-4.1", "gpt-4.5", "gpt-5", "chatgpt-4o", "o1", "o3", "o4"];
    private static readonly string[] NotForChat = ["audio", "realtime", "transcribe", "tts", "search", "image", "embedding", "instruct", "codex", "deep-research"];

    public static async Task<IReadOnlyList<AiModel>> ModelsAsync(string key, CancellationToken token)
    {
        JsonNode answer = await AiHttp.SendAsync(AiProvider.OpenAI,
            AiHttp.Request(AiProvider.OpenAI, HttpMethod.Get, "/v1/models", key), token).ConfigureAwait(false);
        return (answer["data"] as JsonArray ?? [])
            .Select(m => AiHttp.Text(m?["id"]))
            .Where(id => SeeingFamilies.Any(f => id.StartsWith(f, StringComparison.Ordinal))
                         && !NotForChat.Any(n => id.Contains(n, StringComparison.Ordinal))
                         && id != "o1-mini" && !id.StartsWith("o1-preview", StringComparison.Ordinal))
            .OrderBy(id => id, StringComparer.Ordinal)
            .Select(id => new AiModel(id, id))
            .ToList();
    }

    /// <summary>The request body. The picture goes with the first question, as a data address.</summary>
    public static JsonObject Body(AiProvider provider, string model, AiPicture picture, string system,
        IReadOnlyList<AiTurn> turns, int maxTokens)
    {
        var messages = new JsonArray { new JsonObject { ["role"] = "system", ["content"] = system } };
        bool pictureSent = false;
        foreach (AiTurn turn in turns)
        {
            if (turn.FromPerson && !pictureSent)
            {
                messages.Add(new JsonObject
                {
                    ["role"] = "user",
                    ["content"] = new JsonArray
                    {
                        new JsonObject
                        {
                            ["type"] = "image_url",
                            ["image_url"] = new JsonObject
                            {
                                ["url"] = "data:" + picture.MediaType + ";base64," + Convert.ToBase64String(picture.Bytes),
                            },
                        },
                        new JsonObject { ["type"] = "text", ["text"] = turn.Text },
                    },
                });
                pictureSent = true;
            }
            else messages.Add(new JsonObject { ["role"] = turn.FromPerson ? "user" : "assistant", ["content"] = turn.Text });
        }
        var body = new JsonObject { ["model"] = model, ["messages"] = messages };
        if (provider == AiProvider.OpenRouter)
        {
            body["max_tokens"] = maxTokens;
            // Asks OpenRouter to say what the answer cost.
            body["usage"] = new JsonObject { ["include"] = true };
        }
        else body["max_completion_tokens"] = maxTokens;
        return body;
    }

    public static AiReply Reply(JsonNode answer)
    {
        JsonNode? choice = (answer["choices"] as JsonArray)?.FirstOrDefault();
        JsonNode? content = choice?["message"]?["content"];
        string text = content is JsonArray parts
            ? string.Concat(parts.Select(p => AiHttp.Text(p?["text"])))
            : AiHttp.Text(content);
        JsonNode? usage = answer["usage"];
        long cached = AiHttp.Count(usage?["prompt_tokens_details"]?["cached_tokens"]);
        // The prompt count includes the tokens read from the cache; they are counted on their own.
        long input = Math.Max(0, AiHttp.Count(usage?["prompt_tokens"]) - cached);
        decimal? cost = usage?["cost"] is JsonValue c && c.TryGetValue(out decimal dollars) ? dollars : null;
        return new AiReply(text.Trim(), input, AiHttp.Count(usage?["completion_tokens"]), 0, cached, cost,
            AiHttp.Text(choice?["finish_reason"]) == "length");
    }

    public static async Task<AiReply> AskAsync(AiProvider provider, string key, string model, AiPicture picture,
        string system, IReadOnlyList<AiTurn> turns, int maxTokens, CancellationToken token)
    {
        JsonNode answer = await AiHttp.SendAsync(provider, AiHttp.Request(provider, HttpMethod.Post, "/v1/chat/completions", key,
            Body(provider, model, picture, system, turns, maxTokens)), token).ConfigureAwait(false);
        // OpenRouter can answer 200 with the provider's error inside.
        if (answer["error"] is JsonObject error)
            throw AiHttp.Failure(provider, (System.Net.HttpStatusCode)(AiHttp.Count(error["code"]) is > 0 and var code ? (int)code : 502),
                new JsonObject { ["error"] = error.DeepClone() }.ToJsonString());
        return Reply(answer);
    }
}
