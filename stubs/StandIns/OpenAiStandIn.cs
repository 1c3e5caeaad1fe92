// A stand-in for OpenAI's chat completions API (POST /openai/v1/chat/completions), used by cyrelor's
// tests and local runs. The answer is computed from the request: "Summary: " followed by the first
// sentence (at most 40 words) of the last user message and how many lines, words and characters it
// had. With "stream": true it answers as server-sent events, as OpenAI does.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIns;

public static partial class OpenAiStandIn
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/openai/v1/chat/completions", async (HttpContext ctx) =>
        {
            // Any non-empty text after "Bearer " is accepted as the key here, unlike OpenAI, which
            // rejects keys it did not issue with this 401.
            if (!ctx.Request.Headers.Authorization.ToString().StartsWith("Bearer "))
                return Error(401, "invalid_request_error", "invalid_api_key", "You didn't provide an API key.");
            JsonObject request;
            try { request = (await JsonNode.ParseAsync(ctx.Request.Body))!.AsObject(); }
            catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException)
            { return Error(400, "invalid_request_error", null, "We could not parse the JSON body of your request."); }
            if (request["messages"] is not JsonArray { Count: > 0 } messages)
                return Error(400, "invalid_request_error", null, "'messages' is a required property and must not be empty.");

            // A missing model falls back to a default, and any model name is echoed back, unlike
            // OpenAI, which requires a known model.
            var model = (string?)request["model"] ?? "gpt-3.5-turbo";
            var texts = messages.Select(m => Text(m?["content"])).ToList();
            var lastUser = messages.LastOrDefault(m => (string?)m?["role"] == "user") is { } u ? Text(u["content"]) : texts[^1];
            var answer = Summarize(lastUser);
            // Tokens are estimated as characters divided by four, rounded up (10 characters give
            // (10+3)/4 = 3), unlike OpenAI, which counts with the model's tokenizer.
            var promptTokens = texts.Sum(CountTokens);
            var completionTokens = CountTokens(answer);
            var id = "chatcmpl-standin" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
            var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            ctx.Response.Headers["Openai-Organization"] = "cyrelor-standin";
            ctx.Response.Headers["Openai-Processing-Ms"] = "1";
            ctx.Response.Headers["Openai-Version"] = "2020-10-01";
            ctx.Response.Headers["Openai-Model"] = model;
            ctx.Response.Headers["X-Request-ID"] = id;

            if ((bool?)request["stream"] == true)
            {
                ctx.Response.ContentType = "text/event-stream";
                // The whole answer goes in one content chunk, then a stop chunk, where OpenAI
                // sends it as many small deltas; max_tokens and n are ignored.
                foreach (var (delta, finish) in new (JsonObject, string?)[]
                         {
                             (new JsonObject { ["role"] = "assistant", ["content"] = answer }, null),
                             (new JsonObject(), "stop"),
                         })
                {
                    var chunk = new JsonObject
                    {
                        ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model,
                        ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish }),
                    };
                    await ctx.Response.WriteAsync($"data: {chunk.ToJsonString()}\n\n");
                }
                await ctx.Response.WriteAsync("data: [DONE]\n\n");
                return Results.Empty;
            }

            return Results.Json(new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = answer },
                    ["finish_reason"] = "stop",
                }),
                ["usage"] = new JsonObject
                {
                    ["prompt_tokens"] = promptTokens, ["completion_tokens"] = completionTokens,
                    ["total_tokens"] = promptTokens + completionTokens,
                },
                ["system_fingerprint"] = "fp_standin",
            });
        });
    }

    /// <summary>"Summary: " + the first sentence of the first line (cut to 40 words) + the size of
    /// the text.</summary>
    public static string Summarize(string text)
    {
        var trimmed = text.Trim();
        var lines = trimmed.Length == 0 ? 0 : trimmed.Split('\n').Length;
        var words = Words().Matches(trimmed).Count;
        var first = FirstSentence().Match(trimmed.Split('\n')[0]).Value.Trim();
        var firstWords = Words().Matches(first).Select(m => m.Value).ToList();
        if (firstWords.Count > 40) first = string.Join(' ', firstWords.Take(40)) + " ...";
        return $"Summary: {(first.Length == 0 ? "(empty message)" : first)} [{lines} line{(lines == 1 ? "" : "s")}, {words} word{(words == 1 ? "" : "s")}, {text.Length} character{(text.Length == 1 ? "" : "s")}]";
    }

    /// <summary>Message content is a string, or a list of parts of which the text ones count.</summary>
    private static string Text(JsonNode? content) => content switch
    {
        JsonValue v => v.ToString(),
        JsonArray parts => string.Join("\n", parts.Select(p => (string?)p?["text"]).Where(t => t is not null)),
        _ => "",
    };

    private static int CountTokens(string text) => (text.Length + 3) / 4;

    private static IResult Error(int status, string type, string? code, string message) =>
        Results.Json(new JsonObject
        {
            ["error"] = new JsonObject { ["message"] = message, ["type"] = type, ["param"] = null, ["code"] = code },
        }, statusCode: status);

    [GeneratedRegex(@"\S+")]
    private static partial Regex Words();

    [GeneratedRegex(@"^.*?(?:[.!?](?=\s|$)|$)")]
    private static partial Regex FirstSentence();
}
