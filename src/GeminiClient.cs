using System.Text.Json.Nodes;

namespace ExplorerNative;

/// <summary>Google's Gemini API: the models a key can use, and a question about a picture.</summary>
internal static class GeminiClient
{
    /// <summary>
    /// Models whose id holds any of these words aren't chat models, so they aren't listed.
    /// </summary>
    private static readonly string[] NotForChat = ["embedding", "tts", "image-generation", "native-audio", "live", "aqa"];

    public static async Task<IReadOnlyList<AiModel>> ModelsAsync(string key, CancellationToken token)
    {
        JsonNode answer = await AiHttp.SendAsync(AiProvider.Gemini,
            AiHttp.Request(AiProvider.Gemini, HttpMethod.Get, "/v1beta/models?pageSize=1000", key), token).ConfigureAwait(false);
        var models = new List<AiModel>();
        foreach (JsonNode? m in answer["models"] as JsonArray ?? [])
        {
            string id = AiHttp.Text(m?["name"]);
            // Names come as "models/" plus the id, and the bare id is what AskAsync puts in the
            // path.
            if (id.StartsWith("models/", StringComparison.Ordinal)) id = id["models/".Length..];
            bool answers = (m?["supportedGenerationMethods"] as JsonArray ?? []).Any(g => AiHttp.Text(g) == "generateContent");
            // Only gemini- models that can answer through generateContent are listed.
            if (!answers || !id.StartsWith("gemini-", StringComparison.Ordinal)
                || NotForChat.Any(n => id.Contains(n, StringComparison.Ordinal))) continue;
            string name = AiHttp.Text(m?["displayName"]);
            // A model without a display name is shown by its id.
            models.Add(new AiModel(id, name.Length > 0 ? name : id));
        }
        return models;
    }

    /// <summary>The request body. The picture goes with the first question, inline.</summary>
    public static JsonObject Body(AiPicture picture, string system, IReadOnlyList<AiTurn> turns, int maxTokens)
    {
        var contents = new JsonArray();
        bool pictureSent = false;
        foreach (AiTurn turn in turns)
        {
            var parts = new JsonArray();
            // The picture goes once, with the person's first turn. If no turn is the person's, it
            // never goes.
            if (turn.FromPerson && !pictureSent)
            {
                parts.Add(new JsonObject
                {
                    ["inline_data"] = new JsonObject
                    {
                        ["mime_type"] = picture.MediaType,
                        ["data"] = Convert.ToBase64String(picture.Bytes),
                    },
                });
                pictureSent = true;
            }
            parts.Add(new JsonObject { ["text"] = turn.Text });
            // Turns not from the person are sent with the role "model".
            contents.Add(new JsonObject { ["role"] = turn.FromPerson ? "user" : "model", ["parts"] = parts });
        }
        return new JsonObject
        {
            ["systemInstruction"] = new JsonObject { ["parts"] = new JsonArray { new JsonObject { ["text"] = system } } },
            ["contents"] = contents,
            ["generationConfig"] = new JsonObject { ["maxOutputTokens"] = maxTokens },
        };
    }

    public static AiReply Reply(JsonNode answer)
    {
        JsonNode? candidate = (answer["candidates"] as JsonArray)?.FirstOrDefault();
        string blocked = AiHttp.Text(answer["promptFeedback"]?["blockReason"]);
        // A blocked question comes back with no candidates. Its reason, such as
        // "PROHIBITED_CONTENT", is shown as "prohibited content".
        if (candidate is null && blocked.Length > 0)
            throw new AiException("Google wouldn't answer about this picture (" + blocked.ToLowerInvariant().Replace('_', ' ') + ").");
        // Parts marked as thought are the model's working, not its answer.
        string text = string.Concat((candidate?["content"]?["parts"] as JsonArray ?? [])
            .Where(p => AiHttp.Text(p?["thought"]) != "true").Select(p => AiHttp.Text(p?["text"])));
        string finish = AiHttp.Text(candidate?["finishReason"]);
        // These finish reasons only become an error when no text came back, so a partial answer is
        // still given.
        if (text.Trim().Length == 0 && finish is "SAFETY" or "PROHIBITED_CONTENT" or "BLOCKLIST" or "RECITATION")
            throw new AiException("Google wouldn't answer about this picture (" + finish.ToLowerInvariant().Replace('_', ' ') + ").");
        JsonNode? usage = answer["usageMetadata"];
        // For example, a prompt count of 1200 with 1000 cached is shown as 200 fresh and 1000
        // cached. It is never below zero.
        long cached = AiHttp.Count(usage?["cachedContentTokenCount"]);
        // The prompt count includes the cached tokens, and the model's thinking is paid as output.
        return new AiReply(text.Trim(),
            Math.Max(0, AiHttp.Count(usage?["promptTokenCount"]) - cached),
            AiHttp.Count(usage?["candidatesTokenCount"]) + AiHttp.Count(usage?["thoughtsTokenCount"]),
            0, cached, null, finish == "MAX_TOKENS");
    }

    public static async Task<AiReply> AskAsync(string key, string model, AiPicture picture, string system,
        IReadOnlyList<AiTurn> turns, int maxTokens, CancellationToken token)
    {
        JsonNode answer = await AiHttp.SendAsync(AiProvider.Gemini, AiHttp.Request(AiProvider.Gemini, HttpMethod.Post,
            "/v1beta/models/" + Uri.EscapeDataString(model) + ":generateContent", key,
            Body(picture, system, turns, maxTokens)), token).ConfigureAwait(false);
        return Reply(answer);
    }
}
