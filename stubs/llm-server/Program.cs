// Stand-in for a local Ollama host program: its HTTP API (/api/tags, /api/pull, /api/generate,
// /api/chat), an OpenAI-compatible API (/v1/models, /v1/chat/completions) and, run through
// bin/ollama, its command line (--version, list, pull NAME, serve). It starts with no model, and
// every reply is computed from the request (see Replies.cs).
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LlmServer;

var defaultUrl = Environment.GetEnvironmentVariable("DRADEREL_LLM_URL") ?? "http://127.0.0.1:11434";

var command = args.FirstOrDefault();
if (command is not null && command != "serve" && !(command.StartsWith("--") && command != "--version"))
    return await Cli.RunAsync(args, defaultUrl);

var builder = WebApplication.CreateBuilder(args.Where(a => a != "serve").ToArray());
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? defaultUrl);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var models = new ConcurrentDictionary<string, DateTimeOffset>();
string ModelName(string name) => name.Contains(':') ? name : name + ":latest";
bool IsPulled(string model) => models.ContainsKey(ModelName(model));

app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode}");
});

// Size is always 0 here, because no model files exist.
app.MapGet("/api/tags", () => Results.Json(new
{
    models = models.OrderBy(m => m.Key).Select(m => new { name = m.Key, model = m.Key, modified_at = m.Value, size = 0L })
}));

app.MapPost("/api/pull", async (HttpRequest request) =>
{
    var body = await ReadBodyAsync(request);
    var name = Str(body?["model"]) ?? Str(body?["name"]);
    if (string.IsNullOrWhiteSpace(name)) return Error(400, "model is required");
    // Pulling only records the name with the current time and answers with one success object.
    // Ollama downloads the model and, by default, streams progress objects.
    models[ModelName(name.Trim())] = DateTimeOffset.Now;
    return Results.Json(new { status = "success" });
});

app.MapPost("/api/generate", async (HttpRequest request) =>
{
    var body = await ReadBodyAsync(request);
    if (body == null) return Error(400, "the body must be a JSON object");
    var model = Str(body["model"]) ?? string.Empty;
    if (!IsPulled(model)) return Error(404, $"model '{model}' not found, try pulling it first");

    var reply = Replies.Generate(Str(body["prompt"]) ?? string.Empty);
    if (body["stream"] is JsonValue flag && flag.TryGetValue<bool>(out var stream) && !stream)
        return Results.Json(new { model, response = reply, done = true });

    // One JSON object per line, a word at a time, then the closing done line.
    return Results.Stream(async output =>
    {
        var writer = new StreamWriter(output);
        foreach (Match chunk in Regex.Matches(reply, @"\s*\S+"))
        {
            await writer.WriteAsync(JsonSerializer.Serialize(new { model, response = chunk.Value, done = false }) + "\n");
            await writer.FlushAsync();
            await Task.Delay(5);
        }
        await writer.WriteAsync(JsonSerializer.Serialize(new { model, response = string.Empty, done = true }) + "\n");
        await writer.FlushAsync();
    }, "application/x-ndjson");
});

app.MapPost("/api/chat", async (HttpRequest request) =>
{
    var body = await ReadBodyAsync(request);
    if (body == null) return Error(400, "the body must be a JSON object");
    var model = Str(body["model"]) ?? string.Empty;
    if (!IsPulled(model)) return Error(404, $"model '{model}' not found, try pulling it first");

    // Always one complete object, even when stream is true or absent, unlike Ollama's /api/chat,
    // which streams by default.
    var reply = Replies.Chat(ReadMessages(body), ReadTools(body));
    var message = new JsonObject { ["role"] = "assistant", ["content"] = reply.Content };
    if (reply.ToolName != null)
    {
        message["tool_calls"] = new JsonArray(new JsonObject
        {
            ["function"] = new JsonObject { ["name"] = reply.ToolName, ["arguments"] = reply.Arguments?.DeepClone() ?? new JsonObject() }
        });
    }
    return Results.Json(new JsonObject
    {
        ["model"] = model,
        ["created_at"] = DateTimeOffset.UtcNow.ToString("o"),
        ["message"] = message,
        ["done"] = true
    });
});

// Demands a non-empty bearer key, unlike Ollama, whose OpenAI-compatible routes ignore the key.
app.MapGet("/v1/models", (HttpRequest request) => !HasKey(request) ? Unauthorized() : Results.Json(new
{
    @object = "list",
    data = models.Keys.Order().Select(id => new { id, @object = "model", owned_by = "local" })
}));

app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
{
    if (!HasKey(request)) return Unauthorized();
    var body = await ReadBodyAsync(request);
    if (body == null) return Error(400, "the body must be a JSON object");

    // No pulled-model check is made here, so any model name gets an answer, where Ollama returns
    // an error for a model it does not have.
    var reply = Replies.Chat(ReadMessages(body), ReadTools(body));
    var message = new JsonObject { ["role"] = "assistant", ["content"] = reply.Content };
    if (reply.ToolName != null)
    {
        message["tool_calls"] = new JsonArray(new JsonObject
        {
            ["id"] = "call_1",
            ["type"] = "function",
            ["function"] = new JsonObject { ["name"] = reply.ToolName, ["arguments"] = (reply.Arguments ?? new JsonObject()).ToJsonString() }
        });
    }
    return Results.Json(new JsonObject
    {
        ["id"] = $"chatcmpl-{Guid.NewGuid():N}",
        ["object"] = "chat.completion",
        ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ["model"] = Str(body["model"]) ?? string.Empty,
        ["choices"] = new JsonArray(new JsonObject
        {
            ["index"] = 0,
            ["message"] = message,
            ["finish_reason"] = reply.ToolName != null ? "tool_calls" : "stop"
        })
    });
});

app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"LLM stand-in listening on {string.Join(", ", app.Urls)} (no model pulled yet)"));
await app.RunAsync();
return 0;

static async Task<JsonObject?> ReadBodyAsync(HttpRequest request)
{
    try
    {
        return await JsonNode.ParseAsync(request.Body) as JsonObject;
    }
    catch (JsonException)
    {
        return null;
    }
}

static string? Str(JsonNode? node) =>
    node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

/// <summary>Message text: a string, or the text parts of a content array.</summary>
static List<Message> ReadMessages(JsonObject body) =>
    (body["messages"] as JsonArray ?? []).OfType<JsonObject>()
        .Select(m => new Message(
            Str(m["role"]) ?? "user",
            m["content"] is JsonArray parts
                ? string.Join("\n", parts.OfType<JsonObject>().Select(p => Str(p["text"])).OfType<string>())
                : Str(m["content"]) ?? string.Empty))
        .ToList();

/// <summary>Tools as sent on both routes: {"type":"function","function":{name, description, parameters}}.</summary>
static List<Tool> ReadTools(JsonObject body) =>
    (body["tools"] as JsonArray ?? []).OfType<JsonObject>()
        .Select(t => t["function"] as JsonObject ?? t)
        .Where(f => Str(f["name"]) != null)
        .Select(f => new Tool(
            Str(f["name"])!,
            Str(f["description"]) ?? string.Empty,
            (f["parameters"]?["properties"] as JsonObject)?.Select(p => p.Key).ToList() ?? [],
            (f["parameters"]?["required"] as JsonArray)?.Select(Str).OfType<string>().ToList() ?? []))
        .ToList();

static bool HasKey(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && header[7..].Trim().Length > 0;
}

static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

static IResult Unauthorized() => Results.Json(
    new { error = new { message = "Missing or empty API key.", type = "invalid_request_error" } }, statusCode: 401);
