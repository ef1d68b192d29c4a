using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace ExplorerNative;

/// <summary>
/// How the AI providers are reached: where each one is, sending a request, and turning what a
/// provider says when it refuses into words for a person.
/// </summary>
internal static class AiHttp
{
    // One client for every request; a picture and a long answer can take a while.
    private static readonly HttpClient Http = new(GoogleNet.Handler, false) { Timeout = TimeSpan.FromMinutes(3) };

    /// <summary>
    /// Where the providers are asked, from <see cref="Settings.AiServer"/>: empty for each
    /// provider's own address, otherwise one address that serves every provider under its own
    /// prefix.
    /// </summary>
    public static string Server { get; set; } = "";

    /// <summary>The address a provider's paths are added to, without a trailing slash.</summary>
    public static string Base(AiProvider provider)
    {
        string server = (Server ?? "").Trim().TrimEnd('/');
        if (server.Length > 0)
            return server + provider switch
            {
                AiProvider.Claude => "/claude",
                AiProvider.Gemini => "/gemini",
                AiProvider.OpenAI => "/openai",
                _ => "/openrouter",
            };
        return provider switch
        {
            AiProvider.Claude => "https://api.anthropic.com",
            AiProvider.Gemini => "https://generativelanguage.googleapis.com",
            AiProvider.OpenAI => "https://api.openai.com",
            _ => "https://openrouter.ai/api",
        };
    }

    /// <summary>A request to one of the provider's paths, with its key where one is given.</summary>
    public static HttpRequestMessage Request(AiProvider provider, HttpMethod method, string path, string? key, JsonNode? body = null)
    {
        var request = new HttpRequestMessage(method, Base(provider) + path);
        if (key is not null)
        {
            switch (provider)
            {
                case AiProvider.Claude:
                    request.Headers.Add("x-api-key", key);
                    break;
                case AiProvider.Gemini:
                    request.Headers.Add("x-goog-api-key", key);
                    break;
                default:
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
                    break;
            }
        }
        if (provider == AiProvider.Claude) request.Headers.Add("anthropic-version", "2023-06-01");
        if (provider == AiProvider.OpenRouter) request.Headers.Add("X-Title", "Explorer Native");
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return request;
    }

    /// <summary>Sends the request and gives the JSON it answered with. Throws
    /// <see cref="AiException"/> when the provider refuses.</summary>
    public static async Task<JsonNode> SendAsync(AiProvider provider, HttpRequestMessage request, CancellationToken token)
    {
        using (request)
        {
            HttpResponseMessage response;
            try
            {
                response = await Http.SendAsync(request, token).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                throw new AiException(AiDescriber.Company(provider) + " couldn't be reached: " + AiDescriber.Short(e.Message)
                                      + " Check the connection.");
            }
            catch (TaskCanceledException) when (!token.IsCancellationRequested)
            {
                throw new AiException(AiDescriber.Company(provider) + " took too long to answer.");
            }
            using (response)
            {
                string text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) throw Failure(provider, response.StatusCode, text);
                try
                {
                    return JsonNode.Parse(text) ?? throw new AiException(AiDescriber.Company(provider) + " sent an empty answer.");
                }
                catch (System.Text.Json.JsonException)
                {
                    throw new AiException(AiDescriber.Company(provider) + " sent an answer that couldn't be read.");
                }
            }
        }
    }

    /// <summary>What a refusal means, in the provider's own terms: a key it doesn't take, an
    /// account with no credit left, a limit for now, or anything else.</summary>
    public static AiException Failure(AiProvider provider, HttpStatusCode status, string body)
    {
        string company = AiDescriber.Company(provider);
        JsonNode? error = null;
        try { error = JsonNode.Parse(body)?["error"]; } catch (System.Text.Json.JsonException) { }
        string said = error is JsonValue ? Text(error) : Text(error?["message"]);
        string kind = (Text(error?["type"]) + " " + Text(error?["code"]) + " " + Text(error?["status"])).ToLowerInvariant();
        bool keyInvalid = error?["details"] is JsonArray details
            && details.Any(d => Text(d?["reason"]) == "API_KEY_INVALID");
        int code = (int)status;
        string reason = said.Length > 0 ? " It said: " + AiDescriber.Short(said) : "";

        bool refused = code is 401 || code == 403 && provider != AiProvider.OpenRouter || keyInvalid;
        if (refused)
            return new AiException(company + " didn't accept the key." + reason
                                   + " Check that it was copied whole, or make a new one, then enter it in Preferences, AI image describer.",
                                   keyRefused: true);

        bool broke = provider switch
        {
            AiProvider.Claude => code == 400 && said.Contains("credit balance", StringComparison.OrdinalIgnoreCase),
            AiProvider.OpenAI => code == 429 && kind.Contains("insufficient_quota"),
            AiProvider.OpenRouter => code == 402,
            _ => false,
        };
        if (broke)
            return new AiException("Your " + company + " account is out of credit. Add credit on " + company
                                   + "'s website, then try again." + reason, outOfCredit: true);

        if (code == 429)
            return new AiException(company + (provider == AiProvider.Gemini && kind.Contains("resource_exhausted")
                ? " says this key has reached its limit for now." : " is busy right now.") + reason
                + " Wait a minute before asking again.");
        if (code == 404)
            return new AiException(company + " doesn't offer that model any more." + reason
                                   + " Choose another in Preferences, AI image describer.");
        if (code >= 500)
            return new AiException(company + " had a problem answering (" + code + ")." + reason);
        return new AiException(company + " turned the request down (" + code + ")." + reason);
    }

    /// <summary>A JSON value as text, empty when it is missing or not a string or number.</summary>
    public static string Text(JsonNode? node) =>
        node is JsonValue value ? value.TryGetValue(out string? s) ? s ?? "" : value.ToJsonString() : "";

    /// <summary>A JSON number as a count, 0 when it is missing.</summary>
    public static long Count(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out long n) ? n
        : node is JsonValue v && v.TryGetValue(out double d) ? (long)d : 0;
}
