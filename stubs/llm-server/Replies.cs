// Part of the stand-in for a local Ollama host: computes every reply plainly from the request
// (tool calls, quoted tool results, analysis JSON, claim verdicts, condensed prompt text).
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LlmServer;

public record Message(string Role, string Content);

/// <summary>An assistant reply: plain content, or one call of the named tool.</summary>
public record Reply(string Content, string? ToolName = null, JsonObject? Arguments = null);

public static class Replies
{
    private static readonly Regex LanguageLine = new(@"\s*Give your response in [^\n]*$");
    private static readonly Regex Heading = new(@"^([A-Z][A-Z ]{1,30}):\s*$");
    private static readonly Regex MethodWords = new(@"\b(method\w*|approach\w*|using|used|measur\w*|design\w*|develop\w*|fabricat\w*|prepar\w*|immobili\w*|modif\w*|train\w*|sampl\w*|collect\w*|experiment\w*|procedure|protocol|survey\w*|analy[sz]\w*|model\w*|compar\w*|tested|assay)\b", RegexOptions.IgnoreCase);
    private static readonly Regex ResultWords = new(@"\b(found|finds?|shows?|showed|shown|results?|reveal\w*|demonstrat\w*|achiev\w*|improv\w*|increas\w*|decreas\w*|reduc\w*|outperform\w*|significant\w*|suggest\w*|indicat\w*|limit of detection|detection limit)\b|%", RegexOptions.IgnoreCase);

    private static readonly JsonSerializerOptions PlainJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Only the last message shapes the reply; earlier turns and any system message are ignored,
    /// unlike a chat model, which reads the whole conversation.
    /// </summary>
    public static Reply Chat(IReadOnlyList<Message> messages, IReadOnlyList<Tool> tools)
    {
        var last = messages.LastOrDefault() ?? new Message("user", string.Empty);
        // A tool result is quoted back verbatim under a fixed lead-in instead of being
        // interpreted.
        if (last.Role == "tool")
            return new Reply("Based on the tool result:\n\n" + last.Content);
        if (last.Role == "user" && tools.Count > 0 && ToolChooser.Choose(last.Content, tools) is { } call)
            return call;
        return new Reply(Generate(last.Content));
    }

    public static string Generate(string prompt)
    {
        var text = LanguageLine.Replace(prompt, string.Empty).Trim();
        var (intro, sections) = SplitSections(text);
        string? Section(string name) => sections.TryGetValue(name, out var body) ? body : null;

        if (text.Contains("\"summary\"") && text.Contains("\"findings\"") && text.Contains("\"methodology\""))
            return Analysis(Section("PAPER") ?? AfterFirstLine(text));
        if (text.Contains("VERDICT: SUPPORT") && Section("CLAIM") is { } claim && Section("PAPER") is { } paper && Section("AUDITS") == null)
            return Verdict(claim, paper);
        if (Section("AUDITS") is { } audits)
            return AuditVerdict(Section("CLAIM") ?? string.Empty, audits);
        if (Section("CONTEXT") is { } context && Section("QUESTION") is { } question)
            return Answer(question, context);
        return Condense(intro, sections.Count > 0 ? string.Join("\n", sections.Values) : AfterFirstLine(text));
    }

    /// <summary>Splits at lines that are only an upper-case heading and a colon, e.g. "PAPERS:".</summary>
    private static (string Intro, Dictionary<string, string> Sections) SplitSections(string text)
    {
        var intro = new StringBuilder();
        var sections = new Dictionary<string, StringBuilder>();
        StringBuilder current = intro;
        foreach (var line in text.Split('\n'))
        {
            var heading = Heading.Match(line.TrimEnd('\r'));
            if (heading.Success)
            {
                current = new StringBuilder();
                sections[heading.Groups[1].Value] = current;
                continue;
            }
            current.AppendLine(line);
        }
        return (intro.ToString().Trim(), sections.ToDictionary(s => s.Key, s => s.Value.ToString().Trim()));
    }

    private static string AfterFirstLine(string text)
    {
        var newline = text.IndexOf('\n');
        return newline < 0 ? text : text[(newline + 1)..].Trim();
    }

    /// <summary>The analysis JSON: the opening sentence, then sentences with method and with result words.</summary>
    private static string Analysis(string paper)
    {
        var sentences = Text.Sentences(paper);
        if (sentences.Count == 0) sentences.Add("The paper text was empty.");
        var rest = sentences.Skip(1).ToList();
        var methodSentences = rest.Where(s => MethodWords.IsMatch(s)).Take(2).ToList();
        var resultSentences = rest.Except(methodSentences).Where(s => ResultWords.IsMatch(s)).Take(2).ToList();
        var summary = sentences[0];
        var methodology = methodSentences.Count > 0 ? string.Join(" ", methodSentences) : rest.FirstOrDefault() ?? sentences[0];
        var findings = resultSentences.Count > 0
            ? string.Join(" ", resultSentences)
            : sentences.LastOrDefault(s => s != summary && !methodology.Contains(s)) ?? sentences[^1];
        return JsonSerializer.Serialize(new { summary, findings, methodology }, PlainJson);
    }

    /// <summary>
    /// SUPPORT when the claim's words are found in the paper, REFUTE when the paper also words
    /// things negatively (and the claim does not), NEUTRAL when they share too little.
    /// </summary>
    private static string Verdict(string claim, string paper)
    {
        var claimWords = Text.Words(claim).Where(Text.IsContentWord).GroupBy(Text.Stem).ToList();
        var paperStems = Text.Stems(paper).ToHashSet();
        var shared = claimWords.Where(g => paperStems.Contains(g.Key)).Select(g => g.First()).ToList();
        var negations = Text.Words(paper).Where(Text.IsNegation).Distinct().ToList();
        var claimNegated = Text.Words(claim).Any(Text.IsNegation);

        var reason = new StringBuilder($"The paper shares {shared.Count} of the claim's {claimWords.Count} key terms");
        reason.Append(shared.Count > 0 ? $" ({string.Join(", ", shared)}). " : ". ");
        string verdict;
        if (shared.Count < 2 || shared.Count * 10 < claimWords.Count * 3)
        {
            verdict = "NEUTRAL";
            reason.Append("That is too little overlap to judge the claim.");
        }
        else if (negations.Count > 0 != claimNegated)
        {
            verdict = "REFUTE";
            reason.Append(negations.Count > 0
                ? $"It words its result negatively ({string.Join(", ", negations)}), against the claim."
                : "The claim is worded negatively, while the paper reports the effect.");
        }
        else
        {
            verdict = "SUPPORT";
            reason.Append("It reports on the same terms in the same direction as the claim.");
        }
        return $"{reason}\n\nVERDICT: {verdict}";
    }

    /// <summary>Counts the audit lines by their [SUPPORT]/[REFUTE]/[NEUTRAL] tag.</summary>
    private static string AuditVerdict(string claim, string audits)
    {
        var lines = audits.Split('\n').Select(l => l.Trim()).ToList();
        List<string> Titles(string tag) => lines
            .Where(l => l.StartsWith($"[{tag}] "))
            .Select(l => l[(tag.Length + 3)..])
            .Select(l => l.Contains(" - ") ? l[..l.IndexOf(" - ")] : l)
            .ToList();
        var supporting = Titles("SUPPORT");
        var refuting = Titles("REFUTE");
        var neutral = Titles("NEUTRAL");

        var sb = new StringBuilder("## Final verdict\n\n");
        if (claim.Length > 0) sb.Append($"Claim: {claim}\n\n");
        sb.Append($"- Supporting papers ({supporting.Count}): {(supporting.Count > 0 ? string.Join("; ", supporting) : "none")}\n");
        sb.Append($"- Refuting papers ({refuting.Count}): {(refuting.Count > 0 ? string.Join("; ", refuting) : "none")}\n");
        sb.Append($"- Neutral papers: {neutral.Count}\n\n");
        sb.Append(supporting.Count > refuting.Count ? "On balance the evidence supports the claim."
            : refuting.Count > supporting.Count ? "On balance the evidence refutes the claim."
            : "The evidence is balanced or missing, so the claim stays undecided.");
        return sb.ToString();
    }

    /// <summary>The context sentences that share the most words with the question.</summary>
    private static string Answer(string question, string context)
    {
        var questionStems = Text.Stems(question).ToHashSet();
        var sentences = Text.Sentences(context);
        var best = sentences
            .Select((s, i) => (Sentence: s, Index: i, Overlap: Text.Stems(s).Count(questionStems.Contains)))
            .Where(x => x.Overlap > 0)
            .OrderByDescending(x => x.Overlap)
            .Take(3)
            .OrderBy(x => x.Index)
            .Select(x => Text.Shorten(x.Sentence))
            .ToList();
        return best.Count > 0
            ? "## Answer\n\n" + string.Join(" ", best)
            : $"## Answer\n\nThe context says nothing about: {question}";
    }

    /// <summary>
    /// A heading named after the task, then the body condensed: one line per "- Title: text" item,
    /// else its first sentences, and the terms it repeats most (other than the task's own words).
    /// </summary>
    private static string Condense(string intro, string body)
    {
        var firstWord = Text.Words(intro).FirstOrDefault() ?? string.Empty;
        var heading = firstWord switch
        {
            "synthesize" => "Synthesis",
            "summarize" or "write" => "Summary",
            "identify" => "Common themes",
            "act" => "Peer review",
            "paraphrase" => "Paraphrase",
            "check" => "Checked text",
            _ => "Response"
        };

        var sb = new StringBuilder($"## {heading}\n\n");
        var items = body.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("- ")).ToList();
        if (items.Count > 0)
        {
            foreach (var item in items.Select(i => i[2..]))
            {
                var colon = item.IndexOf(": ");
                var title = colon > 0 ? item[..colon] : null;
                var first = Text.Sentences(colon > 0 ? item[(colon + 2)..] : item).Select(s => Text.Shorten(s)).FirstOrDefault();
                if (title == null && first == null) continue;
                sb.Append(title == null ? $"- {first}" : first == null ? $"- **{title}**" : $"- **{title}**: {first}").Append('\n');
            }
        }
        else
        {
            var sentences = Text.Sentences(body).Take(4).Select(s => Text.Shorten(s)).ToList();
            sb.Append(sentences.Count > 0 ? string.Join(" ", sentences) : "There was no text to work with.").Append('\n');
        }

        var instructionStems = Text.Stems(intro).ToHashSet();
        var terms = Text.KeyTerms(body, 12).Where(t => !instructionStems.Contains(Text.Stem(t))).Take(6).ToList();
        if (terms.Count > 0) sb.Append($"\nKey terms: {string.Join(", ", terms)}.");
        return sb.ToString().TrimEnd();
    }
}
