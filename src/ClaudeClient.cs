using System.Text.Json.Nodes;

namespace ExplorerNative;

/// <summary>Anthropic's Messages API: the models a key can use, and a question about a picture.</summary>
internal static class ClaudeClient
{
    public static async Task<IReadOnlyList<AiModel>> ModelsAsync(string key, CancellationToken token)
    {
        // Only one page of up to 100 models is asked for; no further pages are read.
        JsonNode answer = await AiHttp.SendAsync(AiProvider.Claude,
            AiHttp.Request(AiProvider.Claude, HttpMethod.Get, "/v1/models?limit=100", key), token).ConfigureAwait(false);
        var models = new List<AiModel>();
        // Every Claude model the list offers can see pictures.
        foreach (JsonNode? m in answer["data"] as JsonArray ?? [])
        {
            string id = AiHttp.Text(m?["id"]);
            // Entries whose id does not start with "claude-" are skipped.
            if (!id.StartsWith("claude-", StringComparison.Ordinal)) continue;
            string name = AiHttp.Text(m?["display_name"]);
            // A model without a display name is shown by its id.
            models.Add(new AiModel(id, name.Length > 0 ? name : id));
        }
        return models;
    }

    /// <summary>The request body: the picture goes with the first question, marked for the cache so
    /// that follow-up questions read it from there.</summary>
    public static JsonObject Body(string model, AiPicture picture, string system, IReadOnlyList<AiTurn> turns, int maxTokens)
    {
        var messages = new JsonArray();
        bool pictureSent = false;
        foreach (AiTurn turn in turns)
        {
            var content = new JsonArray();
            // Only the first turn from the person carries the picture; every later turn is text
            // alone. Marking it ephemeral for the cache lets later requests reuse that prefix.
            if (turn.FromPerson && !pictureSent)
            {
                content.Add(new JsonObject
                {
                    ["type"] = "image",
                    ["source"] = new JsonObject
                    {
                        ["type"] = "base64",
                        ["media_type"] = picture.MediaType,
                        ["data"] = Convert.ToBase64String(picture.Bytes),
                    },
                    ["cache_control"] = new JsonObject { ["type"] = "ephemeral" },
                });
                pictureSent = true;
            }
            // Within a turn, the text comes after the picture.
            content.Add(new JsonObject { ["type"] = "text", ["text"] = turn.Text });
            messages.Add(new JsonObject { ["role"] = turn.FromPerson ? "user" : "assistant", ["content"] = content });
        }
        return new JsonObject
        {
            ["model"] = model,
            ["max_tokens"] = maxTokens,
            ["system"] = system,
            ["messages"] = messages,
        };
    }

    public static AiReply Reply(JsonNode answer)
    {
        // Every text block is joined in order, and blocks of any other type are left out.
        string text = string.Concat((answer["content"] as JsonArray ?? [])
            .Where(c => AiHttp.Text(c?["type"]) == "text").Select(c => AiHttp.Text(c?["text"])));
        JsonNode? usage = answer["usage"];
        // The last flag is true when the reply stopped at the max_tokens limit, meaning it was cut
        // short.
        return new AiReply(text.Trim(),
            AiHttp.Count(usage?["input_tokens"]), AiHttp.Count(usage?["output_tokens"]),
            AiHttp.Count(usage?["cache_creation_input_tokens"]), AiHttp.Count(usage?["cache_read_input_tokens"]),
            null, AiHttp.Text(answer["stop_reason"]) == "max_tokens");
    }

    public static async Task<AiReply> AskAsync(string key, string model, AiPicture picture, string system,
        IReadOnlyList<AiTurn> turns, int maxTokens, CancellationToken token)
    {
        JsonNode answer = await AiHttp.SendAsync(AiProvider.Claude, AiHttp.Request(AiProvider.Claude, HttpMethod.Post,
            "/v1/messages", key, Body(model, picture, system, turns, maxTokens)), token).ConfigureAwait(false);
        return Reply(answer);
    }
}
