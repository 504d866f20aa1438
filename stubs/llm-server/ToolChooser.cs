// Part of the stand-in for a local Ollama host: picks the one tool a user message asks for and
// fills its arguments from the message text.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LlmServer;

public record Tool(string Name, string Description, IReadOnlyList<string> Properties, IReadOnlyList<string> Required);

public static class ToolChooser
{
    private record Candidate(Tool Tool, JsonObject Arguments, bool Complete, int Position, double Score);

    private static readonly Regex WorkspaceId = new(@"Workspace ID:\s*([^\s,;]+)", RegexOptions.IgnoreCase);
    private static readonly Regex StringArray = new(@"\[\s*""(?:[^""\\]|\\.)*""(?:\s*,\s*""(?:[^""\\]|\\.)*"")*\s*\]");
    private static readonly Regex QuotedToolName = new(@"'\w+_\w+'");
    private static readonly Regex PaperId = new(@"(?:(?<!workspace\s*)\bID:|\bpaper(?:\s*ID\s*:?|\s))\s*([\w-]*\d[\w-]*)", RegexOptions.IgnoreCase);

    /// <summary>
    /// A tool whose full name is in the message wins (earliest first). Otherwise each tool is scored
    /// by the words of its name found in the message (its first word, the action, counting double)
    /// and, more weakly, by the words of its description; a word counts less the more tools share
    /// it, and the ids and the workspace in the message do not count. A tool fits when a name word
    /// shared by at most two tools or three description words are found; of those, one whose
    /// required arguments can all be filled goes first. Returns null when no tool fits.
    /// </summary>
    public static Reply? Choose(string message, IReadOnlyList<Tool> tools)
    {
        var intent = StringArray.Replace(WorkspaceId.Replace(message, " "), " ");
        var messageStems = Text.Stems(intent).ToHashSet();
        var nameStems = tools.ToDictionary(t => t.Name, t => Text.Stems(t.Name.Replace('_', ' ')));
        var descriptionStems = tools.ToDictionary(t => t.Name, t => Text.Stems(t.Description).Except(nameStems[t.Name]).ToList());
        double NameWeight(string stem) => 1.0 / tools.Count(t => nameStems[t.Name].Contains(stem));
        double DescriptionWeight(string stem) => 1.0 / tools.Count(t => descriptionStems[t.Name].Contains(stem));

        var candidates = new List<Candidate>();
        foreach (var tool in tools)
        {
            var arguments = FillArguments(message, tool, nameStems[tool.Name]);
            var named = Regex.Match(message, $@"\b{Regex.Escape(tool.Name)}\b");
            var nameHits = nameStems[tool.Name].Where(messageStems.Contains).ToList();
            var descriptionHits = descriptionStems[tool.Name].Where(messageStems.Contains).ToList();
            if (!named.Success && !nameHits.Any(s => NameWeight(s) >= 0.5) && descriptionHits.Count < 3) continue;

            var action = nameStems[tool.Name].FirstOrDefault();
            var score = 3 * nameHits.Sum(s => NameWeight(s) * (s == action ? 2 : 1)) + descriptionHits.Sum(DescriptionWeight);
            var complete = tool.Required.All(arguments.ContainsKey);
            candidates.Add(new Candidate(tool, arguments, complete, named.Success ? named.Index : -1, score));
        }

        var best = candidates.Any(c => c.Position >= 0)
            ? candidates.Where(c => c.Position >= 0).OrderBy(c => c.Position).First()
            : candidates.OrderByDescending(c => c.Complete).ThenByDescending(c => c.Score).FirstOrDefault();
        return best == null ? null : new Reply(string.Empty, best.Tool.Name, best.Arguments);
    }

    /// <summary>
    /// workspace_id from "Workspace ID:", paper_ids from the JSON array of strings, paper_id or
    /// paperId from an id-like token after "ID:" or "paper", and query or text from what is left.
    /// </summary>
    private static JsonObject FillArguments(string message, Tool tool, IReadOnlyList<string> nameStems)
    {
        var arguments = new JsonObject();
        var rest = Regex.Replace(message, $@"'?\b{Regex.Escape(tool.Name)}\b'?", " ");

        foreach (var property in tool.Properties)
        {
            var match = property switch
            {
                "workspace_id" => WorkspaceId.Match(rest),
                "paper_ids" => StringArray.Match(rest),
                "paper_id" or "paperId" => PaperId.Match(rest),
                _ => Match.Empty
            };
            if (!match.Success) continue;
            arguments[property] = property == "paper_ids"
                ? JsonNode.Parse(match.Value)
                : match.Groups[1].Value.TrimEnd('.');
            rest = rest.Remove(match.Index, match.Length).Insert(match.Index, " ");
        }

        rest = Regex.Replace(rest, @"\s+", " ").Trim(' ', '.', ',', ':', ';');
        // A message that labels an abstract and asks for work on it hands on just that text, as a
        // model would; sentences that name a tool are instructions, not content.
        var abstractPart = Regex.Match(message, @"\bAbstract:\s*(.+)", RegexOptions.Singleline);
        if (abstractPart.Success && tool.Properties.Contains("text"))
            rest = string.Join(' ', Regex.Split(abstractPart.Groups[1].Value, @"(?<=[.!?])\s+")
                .Where(sentence => !QuotedToolName.IsMatch(sentence))).Trim();
        foreach (var property in tool.Properties.Where(p => p is "query" or "text"))
        {
            var value = rest;
            if (property == "query")
            {
                // A search query keeps only the words that carry meaning and are not the tool's own.
                var words = Text.Words(rest).Where(w => Text.IsContentWord(w) && !nameStems.Contains(Text.Stem(w)));
                value = string.Join(' ', words);
                if (value.Length == 0) value = rest;
            }
            if (value.Length > 0) arguments[property] = value;
        }
        return arguments;
    }
}
