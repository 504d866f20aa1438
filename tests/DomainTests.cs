/*
 * Exercises the domain services directly. The SQLite repositories are checked by reading back
 * through a second instance and by deleting a category with children, and PDF text is extracted
 * from a two-page file built with PdfPig. The agent loop is driven by a fake AI service replaying
 * queued replies, and paper tools are tested on their argument checks. Further tests cover
 * tool-call arguments in two JSON shapes, typed dictionary reads, AI reply parsing, encryption
 * with its key handling, and the response formatter. The Arguments helper at the end deserializes
 * JSON the way tool arguments arrive, so its values are JsonElements.
 */
using System.Text.Json;
using Draderel.Domain.Models;
using Draderel.Domain.Services;
using Draderel.Domain.Tools;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Draderel.Tests;

public class DomainTests
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets its own logger.
    /// </summary>
    private readonly FileLoggerService _logger = new();

    [Fact]
    public async Task Workspace_and_paper_round_trip_through_the_database()
    {
        var repository = new SqliteWorkspaceRepository(_logger);
        var workspace = new ResearchWorkspace { Name = "Round trip", SearchQuery = "aptamer", SynthesisSelectedPaperIds = "[\"p1\"]" };
        await repository.AddWorkspaceAsync(workspace);
        var paper = new Paper { Id = "p1", Title = "A paper", Authors = new[] { "Ada", "Bo" }, Year = 2021, Venue = "J", Summary = "S", IsAnalyzed = true };
        await repository.SavePaperToWorkspaceAsync(workspace.Id, paper);

        // A fresh repository instance shows that the values reached the database, rather than
        // being held by the first instance.
        var reopened = new SqliteWorkspaceRepository(_logger);
        var loaded = (await reopened.GetAllWorkspacesAsync()).Single(w => w.Id == workspace.Id);
        // Comparing tuples checks all three workspace fields in one assertion.
        Assert.Equal(("Round trip", "aptamer", "[\"p1\"]"), (loaded.Name, loaded.SearchQuery, loaded.SynthesisSelectedPaperIds));
        var loadedPaper = (await reopened.GetPapersForWorkspaceAsync(workspace.Id)).Single();
        // The authors array must come back with the same elements in the same order.
        Assert.Equal(new[] { "Ada", "Bo" }, loadedPaper.Authors);
        Assert.Equal((2021, "S", true), (loadedPaper.Year, loadedPaper.Summary, loadedPaper.IsAnalyzed));

        await reopened.DeleteWorkspaceAsync(workspace.Id);
        Assert.DoesNotContain(await reopened.GetAllWorkspacesAsync(), w => w.Id == workspace.Id);
    }

    [Fact]
    public async Task Deleting_a_category_uncategorizes_its_documents_and_lifts_its_subcategories()
    {
        var repository = new SqliteStorageRepository(_logger);
        // A new workspace id keeps categories from other tests out of the listings below.
        var workspaceId = Guid.NewGuid();
        var parent = new DocumentCategory { Name = "Parent", WorkspaceId = workspaceId };
        // This builds the chain Parent, then Child, then Grandchild, with the document filed under
        // Child.
        var child = new DocumentCategory { Name = "Child", WorkspaceId = workspaceId, ParentId = parent.Id };
        var grandChild = new DocumentCategory { Name = "Grandchild", WorkspaceId = workspaceId, ParentId = child.Id };
        foreach (var category in new[] { parent, child, grandChild }) await repository.AddCategoryAsync(category);
        var document = new StoredDocument { WorkspaceId = workspaceId, CategoryId = child.Id, FileName = "a.pdf", FilePath = "/tmp/a.pdf" };
        await repository.AddDocumentAsync(document);

        // Deleting the middle link must reattach Grandchild to Parent and leave the document with
        // no category.
        await repository.DeleteCategoryAsync(child.Id);

        var categories = (await repository.GetCategoriesByWorkspaceAsync(workspaceId)).ToList();
        // The two remaining categories are expected in name order: Grandchild, then Parent.
        Assert.Equal(new[] { "Grandchild", "Parent" }, categories.Select(c => c.Name));
        Assert.Equal(parent.Id, categories.Single(c => c.Name == "Grandchild").ParentId);
        Assert.Null((await repository.GetDocumentsByWorkspaceAsync(workspaceId)).Single().CategoryId);
        // An unknown workspace must yield an empty sequence, not null.
        Assert.Empty(await repository.GetCategoriesByWorkspaceAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task PdfService_reads_the_text_of_every_page()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // A 595 by 842 point page is A4. A Standard 14 font such as Helvetica needs no embedded
        // font file.
        builder.AddPage(595, 842).AddText("First page text", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 700), font);
        builder.AddPage(595, 842).AddText("Second page", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 700), font);
        var path = Path.Combine(TestData.Root, "two-pages.pdf");
        File.WriteAllBytes(path, builder.Build());

        var pdfService = new PdfService(_logger);

        // The page texts are expected to be joined by Environment.NewLine, with no trailing
        // newline.
        Assert.Equal("First page text" + Environment.NewLine + "Second page", await pdfService.ExtractTextAsync(path));
        Assert.Equal(2, await pdfService.GetPageCountAsync(path));
        // A missing file yields a string starting with "[Error:" instead of an exception.
        Assert.StartsWith("[Error:", await pdfService.ExtractTextAsync(Path.Combine(TestData.Root, "missing.pdf")));
    }

    [Fact]
    public async Task ScholarAgent_runs_known_tools_answers_unknown_ones_and_stops_at_plain_content()
    {
        var repository = new SqliteWorkspaceRepository(_logger);
        var workspace = new ResearchWorkspace { Name = "Agent" };
        await repository.AddWorkspaceAsync(workspace);
        await repository.SavePaperToWorkspaceAsync(workspace.Id, new Paper { Id = "agent-paper", Title = "Listed paper" });
        // The fake returns its queued replies in order. The first asks for two tool calls; the
        // second carries plain content and no calls, which ends the loop.
        var ai = new FakeAiService();
        ai.ChatReplies.Enqueue(new ChatMessage
        {
            Role = "assistant",
            ToolCalls = new()
            {
                new ToolCall { Id = "1", Function = new ToolCallFunction { Name = "list_papers_in_workspace", Arguments = Arguments($"{{\"workspace_id\":\"{workspace.Id}\"}}") } },
                new ToolCall { Id = "2", Function = new ToolCallFunction { Name = "no_such_tool" } }
            }
        });
        ai.ChatReplies.Enqueue(new ChatMessage { Role = "assistant", Content = "Done." });
        // Only ListPapersTool is registered, so no_such_tool is unknown to the agent.
        var agent = new ScholarAgent(ai, new[] { new ListPapersTool(repository) }, _logger);

        var messages = new List<ChatMessage>();
        await foreach (var message in agent.ExecuteTaskAsync("What is in my library?", new List<ChatMessage>())) messages.Add(message);

        // Trace: the assistant reply carrying the calls is yielded, then one tool message per call
        // in request order, then the final assistant reply.
        Assert.Equal(new[] { "assistant", "tool", "tool", "assistant" }, messages.Select(m => m.Role));
        Assert.Contains("Listed paper", messages[1].Content);
        Assert.Equal(("2", "Error: Tool no_such_tool not found."), (messages[2].ToolCallId, messages[2].Content));
        Assert.Equal("Done.", messages[3].Content);
        Assert.Equal("system", ai.ChatRequests[0][0].Role);
        // The second request holds five messages: the system prompt, the user task, the assistant
        // reply with calls, and the two tool results, since the history passed in was empty.
        Assert.Equal(5, ai.ChatRequests[1].Count);
    }

    [Fact]
    public async Task Paper_tools_need_a_workspace_and_keep_to_the_listed_paper_ids()
    {
        var repository = new SqliteWorkspaceRepository(_logger);
        var workspace = new ResearchWorkspace { Name = "Tools" };
        await repository.AddWorkspaceAsync(workspace);
        foreach (var id in new[] { "t1", "t2", "t3" }) await repository.SavePaperToWorkspaceAsync(workspace.Id, new Paper { Id = id, Title = id });
        var ai = new FakeAiService();
        var tool = new SynthesizePapersTool(ai, repository);

        // A missing workspace_id is reported as a returned string, not thrown.
        Assert.Equal("Error: workspace_id is required.", await tool.ExecuteAsync(new Dictionary<string, object>()));
        // Of t3, t1 and unknown, only the two saved ids reach the AI. Sorting ignores the order in
        // which they were passed.
        var filtered = await tool.ExecuteAsync(Arguments($"{{\"workspace_id\":\"{workspace.Id}\",\"paper_ids\":[\"t3\",\"t1\",\"unknown\"]}}"));
        Assert.Equal(new[] { "t1", "t3" }, ai.PapersReceived.Select(p => p.Id).Order());
        Assert.StartsWith("synthesis of", filtered);
        Assert.Equal("No papers found to synthesize.", await tool.ExecuteAsync(Arguments($"{{\"workspace_id\":\"{workspace.Id}\",\"paper_ids\":[\"unknown\"]}}")));
        // A null first dependency shows that paper_id is checked before that dependency is used.
        Assert.Equal("Error: paper_id is required.", await new AddPaperToWorkspaceTool(null!, repository).ExecuteAsync(Arguments("{\"workspace_id\":\"w\"}")));
    }

    [Fact]
    public void Tool_calls_read_both_the_object_and_the_string_argument_shapes()
    {
        // The Ollama shape gives the arguments as a JSON object. The OpenAI shape gives them as a
        // string holding JSON, which must be parsed too.
        var ollama = JsonSerializer.Deserialize<List<ToolCall>>("[{\"function\":{\"name\":\"search_papers\",\"arguments\":{\"query\":\"soil\",\"limit\":3}}}]")!;
        var openAi = JsonSerializer.Deserialize<List<ToolCall>>("[{\"id\":\"c1\",\"type\":\"function\",\"function\":{\"name\":\"search_papers\",\"arguments\":\"{\\\"query\\\":\\\"soil\\\",\\\"limit\\\":3}\"}}]")!;

        foreach (var call in new[] { ollama[0], openAi[0] })
        {
            Assert.True(call.Function.Arguments.TryGetProperty<string>("query", out var query));
            Assert.True(call.Function.Arguments.TryGetProperty<int>("limit", out var limit));
            Assert.Equal(("soil", 3), (query, limit));
        }
        Assert.Equal("c1", openAi[0].Id);
    }

    [Fact]
    public void DictionaryExtensions_read_json_and_typed_values_and_refuse_mismatches()
    {
        // The "seven" string cannot convert to int. The plainly assigned 5 stays a CLR int, so
        // reading it as a string fails instead of converting it.
        var arguments = Arguments("{\"text\":\"abc\",\"count\":\"seven\",\"flag\":true}");
        arguments["plain"] = 5;

        Assert.True(arguments.TryGetProperty<bool>("flag", out var flag) && flag);
        Assert.True(arguments.TryGetProperty<int>("plain", out var plain) && plain == 5);
        Assert.False(arguments.TryGetProperty<int>("count", out _));
        Assert.False(arguments.TryGetProperty<string>("plain", out _));
        Assert.False(arguments.TryGetProperty<string>("missing", out _));
    }

    [Fact]
    public void AiResponseParser_reads_fenced_json_and_falls_back_to_the_whole_reply()
    {
        // The capitalised "Summary" key is expected to be read too. The findings array is expected
        // back joined by "\n".
        var fenced = "```json\n{\"Summary\":\"S\",\"findings\":[\"F1\",\"F2\"],\"methodology\":\"M\"}\n```";

        Assert.Equal(("S", "F1\nF2", "M"), AiResponseParser.ParseAnalysisResponse(fenced));
        // A reply that is not JSON is trimmed and becomes the summary, with empty findings and
        // methodology.
        Assert.Equal(("plain words", "", ""), AiResponseParser.ParseAnalysisResponse("  plain words "));
        // A fence without a language tag is stripped as well.
        Assert.Equal("{}", AiResponseParser.CleanJsonResponse("```\n{}\n```"));
    }

    [Fact]
    public void Encryption_round_trips_with_a_fresh_iv_under_the_install_key_and_still_reads_values_stored_under_the_built_in_key()
    {
        var encryption = new AesEncryptionService();
        var first = encryption.Encrypt("sk-secret");

        // The "key:iv:" prefix marks the format that uses the install key with a per-value IV.
        Assert.StartsWith("key:iv:", first);
        // Encrypting the same text twice gives different output, because each call draws a fresh
        // IV.
        Assert.NotEqual(first, encryption.Encrypt("sk-secret"));
        Assert.Equal("sk-secret", encryption.Decrypt(first));
        // The older formats are rebuilt here under a fixed key and IV. One is bare base64 of the
        // ciphertext; the other is "iv:" followed by base64 of the IV and the ciphertext together.
        // Decrypt must read both.
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = System.Text.Encoding.UTF8.GetBytes("REPLACE_WITH_32_BYTE_SECRET_KEY!");
        var iv = System.Text.Encoding.UTF8.GetBytes("1234567890123456");
        var legacy = aes.EncryptCbc(System.Text.Encoding.UTF8.GetBytes("old-key"), iv);
        Assert.Equal("old-key", encryption.Decrypt(Convert.ToBase64String(legacy)));
        Assert.Equal("old-key", encryption.Decrypt("iv:" + Convert.ToBase64String([.. iv, .. legacy])));
        // Another data folder has another key, so the program's own files open nothing stored here.
        var folder = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A new empty data folder makes a new service use a different key. The variable is set
        // back to its earlier value afterwards.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("draderel-data-").FullName);
        Assert.NotEqual("sk-secret", new AesEncryptionService().Decrypt(first));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        // Malformed input yields "Decryption Error" instead of an exception.
        Assert.Equal("Decryption Error", encryption.Decrypt("iv:not base64"));
        // An empty string must round-trip to an empty string.
        Assert.Equal(string.Empty, encryption.Decrypt(encryption.Encrypt("")));
    }

    [Fact]
    public void Formatter_turns_headings_into_icons_by_the_first_matching_keyword_and_drops_bold_marks()
    {
        var formatted = new ResponseFormatterService().Format("## Summary of Findings\n**Key** text\n#NoSpace\n### Other");

        // A heading gets the icon of the first keyword it matches, and a heading matching none
        // gets a default icon. "#NoSpace" stays as it is because no space follows the hash, and
        // bold marks are removed from ordinary lines.
        Assert.Equal(string.Join(Environment.NewLine, "🧬 Summary of Findings", "Key text", "#NoSpace", "📄 Other"), formatted);
        // Keywords are found whatever the culture: a Turkish one lowers "I" to a dotless "ı".
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
        Assert.Equal("💡 Key Insights", new ResponseFormatterService().Format("## Key Insights"));
        System.Globalization.CultureInfo.CurrentCulture = culture;
    }

    /// <summary>
    /// Deserializing into object gives JsonElement values, the shape that tool arguments arrive in.
    /// </summary>
    private static Dictionary<string, object> Arguments(string json) => JsonSerializer.Deserialize<Dictionary<string, object>>(json)!;
}
