// Part of the stand-in for a local Ollama host: its command line as run by bin/ollama
// (--version, list, pull NAME); "serve" starts the server in Program.cs.
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LlmServer;

public static class Cli
{
    public static async Task<int> RunAsync(string[] args, string serverUrl)
    {
        using var http = new HttpClient { BaseAddress = new Uri(serverUrl), Timeout = TimeSpan.FromSeconds(30) };
        try
        {
            switch (args[0])
            {
                case "--version" or "-v" or "version":
                    // Prints a fixed version, unlike Ollama, which reports its real one.
                    Console.WriteLine("ollama version is 0.0.0 (Draderel stand-in)");
                    return 0;

                case "list" or "ls":
                    var tags = await http.GetFromJsonAsync<JsonObject>("/api/tags");
                    Console.WriteLine($"{"NAME",-32} {"ID",-14} {"SIZE",-6} MODIFIED");
                    foreach (var model in (tags?["models"] as JsonArray ?? []).OfType<JsonObject>())
                    {
                        var name = model["name"]?.ToString() ?? string.Empty;
                        // ID is a hash of the name and SIZE is a dash, where Ollama shows the
                        // model digest's prefix and the model's size.
                        Console.WriteLine($"{name,-32} {ShortId(name),-14} {"-",-6} {model["modified_at"]}");
                    }
                    return 0;

                case "pull" when args.Length > 1:
                    Console.WriteLine("pulling manifest");
                    var response = await http.PostAsJsonAsync("/api/pull", new { model = args[1] });
                    if (!response.IsSuccessStatusCode)
                    {
                        Console.Error.WriteLine($"Error: pull failed ({(int)response.StatusCode}): {await response.Content.ReadAsStringAsync()}");
                        return 1;
                    }
                    Console.WriteLine("success");
                    return 0;

                default:
                    Console.Error.WriteLine("Usage: ollama --version | list | pull MODEL | serve [--urls URL]");
                    return 1;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Console.Error.WriteLine($"Error: could not reach the server at {serverUrl}: {ex.Message}");
            return 1;
        }
    }

    private static string ShortId(string name) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)))[..12].ToLowerInvariant();
}
